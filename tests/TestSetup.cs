using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    internal static class TestSetup
    {
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "racehub-tests-" + Environment.ProcessId);
        public static int DownloadPort;

        // Runs before any test: user data goes to a temporary folder and the download server is a free loopback
        // port, where only the update tests start the download server stand-in: no test reaches the network.
        [ModuleInitializer]
        internal static void Init()
        {
            Directory.CreateDirectory(Root);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Root);
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            DownloadPort = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Environment.SetEnvironmentVariable("DOWNLOAD_URL_BASE", $"http://127.0.0.1:{DownloadPort}/");
            Environment.SetEnvironmentVariable("LEGACY_DOWNLOAD_URL_BASE", $"http://127.0.0.1:{DownloadPort}/legacy/");
            UnityEngine.Player.PrintUi = false;
        }
    }
}
