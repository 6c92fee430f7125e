using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;
using Host;
using QuavaVex.Services.SoftwareUpdate;
using QuavaVex.Services.USBHandler;
using QuavaVex.SimSportsDevices.Manager;
using ServicesAndManagers;
using Stubs;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    internal static class TestSetup
    {
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "racehub-tests-" + Environment.ProcessId);
        public static int DownloadPort;
        private static readonly TextWriter ConsoleOut = Console.Out;
        private static Action<string> uiHandler;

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
            Player.PrintUi = false;
        }

        // The core scene on a reset player; the update service's static constructor (once a process) has run.
        public static void BuildCoreScene()
        {
            Player.Reset();
            Scene.BuildCore(inputLockerMinTime: 0f);
            SoftwareUpdateService.GetCurrentSoftwareVersion();
        }

        public static void RunUntil(Func<bool> condition, double seconds = 10)
        {
            Assert.Equal(PlayerExit.Stopped, Player.Run(condition, seconds));
        }

        public static void WaitFor(Func<bool> condition, int ms = 5000) => Assert.True(SpinWait.SpinUntil(condition, ms));

        // A scan, as the host starts one after WM_DEVICECHANGE, and frames until it has ended and the condition holds.
        public static void Scan(Func<bool> until, double seconds = 10)
        {
            USBDeviceService.CheckForUsbDevices();
            RunUntil(() => !USBDeviceService.IsCheckingForUsbDevices && until(), seconds);
        }

        public static T Plug<T>(T device, Func<bool> found) where T : UsbStandInDevice
        {
            Usb.Attach(device);
            Scan(found);
            return device;
        }

        // The console's lines from now until UnplugAll.
        public static StringWriter CaptureConsole()
        {
            var log = new StringWriter();
            Console.SetOut(TextWriter.Synchronized(log));
            return log;
        }

        // The renderer's lines from now until UnplugAll.
        public static List<string> CaptureUi()
        {
            var ui = new List<string>();
            uiHandler = line =>
            {
                lock (ui)
                {
                    ui.Add(line);
                }
            };
            Player.UiLineWritten += uiHandler;
            return ui;
        }

        // Everything leaves the bus and the program lets go of it (after a quit the loop has ended: the device
        // threads alone empty the lists); the static state a test may have set is put back. True when all is gone.
        public static bool UnplugAll()
        {
            foreach (var device in Usb.Devices)
            {
                Usb.Detach(device);
            }
            USBDeviceService.CheckForUsbDevices();
            Func<bool> gone = () => !USBDeviceService.IsCheckingForUsbDevices && GlobalDeviceManager.ConnectedSimSportsDevices.IsEmpty &&
                                    GlobalDeviceManager.InitializingSimSportsDevices.IsEmpty && GlobalDeviceManager.BootloaderDevices.IsEmpty;
            var exit = Player.Run(gone, 5);
            var done = exit == PlayerExit.Quit ? SpinWait.SpinUntil(gone, 5000) : exit == PlayerExit.Stopped;
            ApplicationQuitManager.IsQuitting = false;
            // Read only once the update service has started: its static constructor wants a built scene.
            if (SoftwareUpdateManager.SoftwareUpdateServiceInitialized)
            {
                SoftwareUpdateService.IsUpdatingFirmware = false;
            }
            Player.IsEditor = false;
            Player.UiLineWritten -= uiHandler;
            Console.SetOut(ConsoleOut);
            return done;
        }

        public static void Click(string button) => Scene.Find<Button>(button).Click();

        public static string Text(string name) => Scene.Find<TMP_Text>(name).text;

        public static bool Active(string name) => Scene.Find<GameObject>(name).activeSelf;

        // A person drags the slider to the value and lets go.
        public static void Slide(string name, float value, bool letGo = true)
        {
            Scene.Find<Slider>(name).value = value;
            if (letGo)
            {
                Scene.Find<SliderHandler>(name).OnPointerUp(null);
            }
        }
    }
}
