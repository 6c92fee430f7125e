/*
 * Appends a backslash to a path unless the path already ends with one.
 */
namespace Assets.Race_Hub_Scripts.Services.Helpers
{
    public static class Misc
    {
        public static string AddDirSlash(string path)
        {
            return path.EndsWith("\\") ? path : path + "\\";
        }
    }
}
