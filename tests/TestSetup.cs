using System;
using System.IO;
using System.Runtime.CompilerServices;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    internal static class TestSetup
    {
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "racehub-tests-" + Environment.ProcessId);

        // Runs before any test: user data goes to a temporary folder and the download server is this machine's
        // closed port, so no test reaches the network.
        [ModuleInitializer]
        internal static void Init()
        {
            Directory.CreateDirectory(Root);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Root);
            Environment.SetEnvironmentVariable("DOWNLOAD_URL_BASE", "http://127.0.0.1:9/");
            Environment.SetEnvironmentVariable("LEGACY_DOWNLOAD_URL_BASE", "http://127.0.0.1:9/");
            UnityEngine.Player.PrintUi = false;
        }
    }
}
