// Stands in for the StandaloneFileBrowser Unity plugin (SFB): returns the file(s) a person picked.
using System;
using System.Threading;

namespace SFB
{
    public class StandaloneFileBrowser
    {
        public static string[] NextPaths;

        public static string[] OpenFilePanel(string title, string directory, string extension, bool multiselect)
        {
            return Interlocked.Exchange(ref NextPaths, null) ?? Array.Empty<string>();
        }
    }
}
