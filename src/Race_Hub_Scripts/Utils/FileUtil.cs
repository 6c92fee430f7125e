/*
 * Reads a whole text file, returning null when the file does not exist.
 */
using System.IO;

namespace Race_Hub_Scripts.Utils
{
    public static class FileUtil
    {
        public static string GetFileIfExists(string path)
        {
            return File.Exists(path) ? File.ReadAllText(path) : null;
        }
    }
}
