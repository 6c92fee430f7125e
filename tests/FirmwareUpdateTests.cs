using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Assets.Race_Hub_Scripts.SimSportsDevices;
using Host;
using QuavaVex.MenuHandling.DialogBoxes;
using QuavaVex.Services;
using QuavaVex.Services.SoftwareUpdate;
using QuavaVex.Services.USBHandler;
using QuavaVex.SimSportsDevices.Devices;
using QuavaVex.SimSportsDevices.Devices.BootloaderDevices;
using QuavaVex.SimSportsDevices.Devices.Pedals;
using QuavaVex.SimSportsDevices.Devices.Wheel;
using QuavaVex.SimSportsDevices.Manager;
using ServicesAndManagers;
using SFB;
using Stubs;
using Stubs.Devices;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class FirmwareUpdateTests : IDisposable
    {
        private readonly List<string> ui = new List<string>();

        public FirmwareUpdateTests()
        {
            Player.UiLineWritten += OnUiLine;
            Usb.Changed += USBDeviceService.CheckForUsbDevices;
        }

        public void Dispose()
        {
            Usb.Changed -= USBDeviceService.CheckForUsbDevices;
            foreach (var device in Usb.Devices)
            {
                Usb.Detach(device);
            }
            USBDeviceService.CheckForUsbDevices();
            Player.Run(() => !USBDeviceService.IsCheckingForUsbDevices && GlobalDeviceManager.ConnectedSimSportsDevices.IsEmpty &&
                             GlobalDeviceManager.InitializingSimSportsDevices.IsEmpty && GlobalDeviceManager.BootloaderDevices.IsEmpty, 5);
            Player.UiLineWritten -= OnUiLine;
            SoftwareUpdateService.IsUpdatingFirmware = false;
        }

        private void OnUiLine(string line)
        {
            lock (ui)
            {
                ui.Add(line);
            }
        }

        // The core scene; notifications left queued by earlier tests are dropped and the log queue emptied.
        private static void BuildScene()
        {
            Player.Reset();
            Scene.BuildCore(inputLockerMinTime: 0f);
            SoftwareUpdateService.GetCurrentSoftwareVersion();
            DialogBoxHandler.AddToNotificationQueueSuccess("", 0f, true);
            ErrorInformer.TakeQueuedLines();
        }

        // The newest firmware list, as the update check reads it from the download server.
        private static void ReadNewestFirmwareVersions()
        {
            typeof(SoftwareUpdateService).GetMethod("GetNewestFirmwareVersions", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
        }

        private static T Found<T>() where T : SimSportsDevice
        {
            return GlobalDeviceManager.ConnectedSimSportsDevices.Values.OfType<T>().FirstOrDefault(d => d.Initialized);
        }

        // A file of the download server stand-in's copy (made when it starts).
        private static byte[] Served(string file)
        {
            return File.ReadAllBytes(Path.Combine(TestSetup.Root, "downloads", "firmware", file));
        }

        private static byte[] ServedImage(string key)
        {
            return Served($"Calvelin SimSports Firmware - {key} - 1.3.0.bin");
        }

        // Waits for the notification, then drops it so the next one shows at once.
        private void AssertNotified(string text)
        {
            Assert.Equal(PlayerExit.Stopped, Player.Run(() =>
            {
                lock (ui)
                {
                    return ui.Contains("[ui] Notification.Text.text = " + text);
                }
            }, 30));
            DialogBoxHandler.AddToNotificationQueueSuccess("", 0f, true);
        }

        [Fact]
        public void PedalUpdateRebootsToBootloaderFlashesImageAndPedalIsFoundAgain()
        {
            BuildScene();
            var standIn = new PedalStandIn();
            Usb.Attach(standIn);
            Assert.Equal(PlayerExit.Stopped, Player.Run(() => Found<SimSportsPedal>() != null, 10));
            var pedal = Found<SimSportsPedal>();

            using (new UpdateTests.DownloadServer())
            {
                ReadNewestFirmwareVersions();
                pedal.UpdateFirmware();
                Assert.True(SoftwareUpdateService.IsUpdatingFirmware);
                AssertNotified("Completed update of Pedals");
            }

            Assert.False(SoftwareUpdateService.IsUpdatingFirmware);
            Assert.Equal(ServedImage("Pedal"), standIn.Bootloader.Image);
            Assert.Equal(0x0800_8000UL, standIn.Bootloader.ImageAddress);
            Assert.Contains("[ui] InputLocker.Root.active = true", ui);
            Assert.Contains("[ui] InputLocker.LoadingBar.value = 1", ui);
            Assert.True(pedal.disposed);
            Assert.Equal(PlayerExit.Stopped, Player.Run(() => Found<SimSportsPedal>() != null, 10));
            Assert.Contains(ErrorInformer.TakeQueuedLines(), l => l.EndsWith("Firmware Download Progress: 100"));
        }

        [Fact]
        public void SteeringWheelUpdatesThroughWheelbaseCanBusThenWheelbaseOverUsb()
        {
            BuildScene();
            var standIn = new WheelbaseStandIn();
            var wheelNode = new SteeringWheelNodeStandIn();
            standIn.Nodes.Add(wheelNode);
            Usb.Attach(standIn);
            Assert.Equal(PlayerExit.Stopped, Player.Run(() => Found<SimSportsSteeringWheelWithDisplay>() != null, 10));
            var wheel = Found<SimSportsSteeringWheelWithDisplay>();
            var wheelbase = Found<SimSportsWheelbase>();

            using (new UpdateTests.DownloadServer())
            {
                ReadNewestFirmwareVersions();
                wheel.UpdateFirmware();
                AssertNotified("Completed update of Steering Wheel");
                Assert.False(SoftwareUpdateService.IsUpdatingFirmware);
                Assert.Equal(ServedImage("SteeringWheel"), wheelNode.Bootloader.Image);
                Assert.Equal(PlayerExit.Stopped, Player.Run(() => Found<SimSportsSteeringWheelWithDisplay>() is { } found && found != wheel, 10));
                Assert.Null(wheelbase.ConnectedCanBootloaderDevice);

                wheelbase.UpdateFirmware();
                AssertNotified("Completed update of Wheelbase");
            }

            Assert.Equal(ServedImage("Wheelbase"), standIn.Bootloader.Image);
            Assert.Equal(0x9000_0000UL, standIn.Bootloader.ImageAddress);
            Assert.Equal(PlayerExit.Stopped, Player.Run(() => Found<SimSportsWheelbase>() is { } found && found != wheelbase && Found<SimSportsSteeringWheelWithDisplay>() != null, 10));
        }

        [Fact]
        public void DevicesFoundInBootloaderModeUpdateFromThere()
        {
            BuildScene();
            // The old STM bootloader boots the second stage, the pedals' own bootloader, which boots the pedals.
            var pedal = new PedalStandIn { LegacyBootloader = true };
            pedal.EnterBootloader();
            var stmBootloader = pedal.Bootloader;
            var wheelbase = new WheelbaseStandIn();
            var wheelNode = new SteeringWheelNodeStandIn();
            var wheelBootloaderNode = new SteeringWheelBootloaderNodeStandIn(wheelNode);
            wheelbase.Nodes.Add(wheelBootloaderNode);
            Usb.Attach(wheelbase);
            Assert.Equal(PlayerExit.Stopped, Player.Run(() => GlobalDeviceManager.BootloaderDevices.Count == 2, 10));
            var stmPedal = GlobalDeviceManager.BootloaderDevices.Values.OfType<SimSportsBootloaderPedal>().Single();
            var canWheel = GlobalDeviceManager.BootloaderDevices.Values.OfType<SimSportsBootloaderSteeringWheel>().Single();
            Assert.Same(canWheel, Found<SimSportsWheelbase>().ConnectedCanBootloaderDevice);

            using (new UpdateTests.DownloadServer())
            {
                ReadNewestFirmwareVersions();
                canWheel.UpdateFirmware();
                AssertNotified("Completed update of Steering Wheel");
                Assert.Equal(ServedImage("SteeringWheel"), wheelBootloaderNode.Image);
                Assert.Equal(PlayerExit.Stopped, Player.Run(() => Found<SimSportsSteeringWheelWithDisplay>() != null, 10));

                // The own bootloader id is waited for first, then the STM one is found.
                stmPedal.UpdateFirmware();
                AssertNotified("Completed update of Pedals");
            }

            Assert.Equal(Served("stm32f103vbi_bl_2nd_stage_dfu.bin"), stmBootloader.Image);
            Assert.Equal(ServedImage("Pedal"), pedal.Bootloader.Image);
            Assert.Equal(0x0800_8000UL, pedal.Bootloader.ImageAddress);
            Assert.Contains("[ui] InputLocker.Message.text = Bootloader update has been applied. Updating pedal software", ui);
            Assert.False(SoftwareUpdateService.IsUpdatingFirmware);
            Assert.Equal(PlayerExit.Stopped, Player.Run(() => Found<SimSportsPedal>() != null && GlobalDeviceManager.BootloaderDevices.IsEmpty, 10));
        }

        // A wheelbase whose reboot to its bootloader never happens.
        private sealed class StuckWheelbase : WheelbaseStandIn
        {
            protected override byte[] HandleReport(byte[] report)
            {
                return report[1] == 0x0B ? null : base.HandleReport(report);
            }
        }

        [Fact]
        public void FailedUpdatesNotifyAndLeaveUpdateMode()
        {
            BuildScene();
            var standIn = new StuckWheelbase();
            standIn.Nodes.Add(new SteeringWheelNodeStandIn(1));
            var bootloaderNode = new SteeringWheelBootloaderNodeStandIn(new SteeringWheelNodeStandIn(2));
            standIn.Nodes.Add(bootloaderNode);
            Usb.Attach(standIn);
            Assert.Equal(PlayerExit.Stopped, Player.Run(() => Found<SimSportsSteeringWheelWithDisplay>() != null && Found<SimSportsWheelbase>()?.ConnectedCanBootloaderDevice != null, 10));
            var wheelbase = Found<SimSportsWheelbase>();
            var canBootloader = wheelbase.ConnectedCanBootloaderDevice;

            using (new UpdateTests.DownloadServer())
            {
                ReadNewestFirmwareVersions();
                // A wheel is not updated while its wheelbase has a CAN device in bootloader mode.
                Found<SimSportsSteeringWheelWithDisplay>().UpdateFirmware();
                Assert.True(SpinWait.SpinUntil(() => !SoftwareUpdateService.IsUpdatingFirmware, 5000));
                Assert.NotNull(Found<SimSportsSteeringWheelWithDisplay>());

                // The CAN bootloader node is gone: its update is refused at the start.
                lock (standIn.Nodes)
                {
                    standIn.Nodes.Remove(bootloaderNode);
                }
                canBootloader.UpdateFirmware();
                AssertNotified("Failed to update Steering Wheel. Please try again, or check the knowledge base at support.vendor.example.");
                Assert.False(SoftwareUpdateService.IsUpdatingFirmware);

                wheelbase.UpdateFirmware();
                AssertNotified("Failed to update the device because it wasn't detected in update mode. Please try again, or check the knowledge base at support.vendor.example.");
                Assert.False(SoftwareUpdateService.IsUpdatingFirmware);
                Assert.Contains("[ui] InputLocker.Root.active = false", ui);
            }

            // Offline and without installer files the firmware cannot be acquired.
            Usb.Detach(standIn);
            Assert.Equal(PlayerExit.Stopped, Player.Run(() => GlobalDeviceManager.ConnectedSimSportsDevices.IsEmpty, 10));
            var pedal = new PedalStandIn();
            Usb.Attach(pedal);
            Assert.Equal(PlayerExit.Stopped, Player.Run(() => Found<SimSportsPedal>() != null, 10));
            Found<SimSportsPedal>().UpdateFirmware();
            AssertNotified("Failed to download the update. Please check your internet connection.");
            Assert.False(SoftwareUpdateService.IsUpdatingFirmware);
            Assert.Equal(0, pedal.RebootCount);
            var lines = ErrorInformer.TakeQueuedLines();
            Assert.Contains(lines, l => l.Contains("Can device host already has a device in bootloader mode"));
            Assert.Contains(lines, l => l.Contains("CAN update: start refused B200 | SteeringWheel"));
        }

        [Fact]
        public void DfuTestFlashesPickedImageOnWheelbaseBootloader()
        {
            BuildScene();
            var bootloader = new DfuBootloaderStandIn("wheelbase#dfu", 0x2433, 0xB300, "Calvelin SimSports", "Invicta Wheelbase - DFU", null);
            Usb.Attach(bootloader);
            var image = Path.Combine(TestSetup.Root, "dfu-test.bin");
            File.WriteAllBytes(image, new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 });
            StandaloneFileBrowser.NextPaths = new[] { image };

            Scene.Add<LibUsbDfuTest>("LibUsbDfuTest").doTest = true;
            Assert.Equal(PlayerExit.Stopped, Player.Run(() => !bootloader.IsAttached, 5));

            Assert.Equal(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 }, bootloader.Image);
            Assert.Equal(0x9000_0000UL, bootloader.ImageAddress);
            var lines = ErrorInformer.TakeQueuedLines();
            Assert.Contains(lines, l => l.EndsWith("Download Progress: 0"));
            Assert.Contains(lines, l => l.EndsWith("Download Progress: 100"));
        }

        [Fact]
        public void DfuTestWithoutWheelbaseBootloaderOrWithCancelledPickLeavesDevicesUntouched()
        {
            BuildScene();
            var test = Scene.Add<LibUsbDfuTest>("LibUsbDfuTest");
            var lines = new List<string>();
            test.doTest = true;
            Assert.Equal(PlayerExit.Stopped, Player.Run(() =>
            {
                lines.AddRange(ErrorInformer.TakeQueuedLines());
                return lines.Any(l => l.EndsWith("Didn't find wheelbase in dfu mode"));
            }, 5));

            var bootloader = new DfuBootloaderStandIn("wheelbase#dfu", 0x2433, 0xB300, "Calvelin SimSports", "Invicta Wheelbase - DFU", null);
            Usb.Attach(bootloader);
            StandaloneFileBrowser.NextPaths = Array.Empty<string>();
            test.doTest = true;
            Assert.Equal(PlayerExit.Stopped, Player.Run(() => StandaloneFileBrowser.NextPaths == null, 5));
            Assert.True(bootloader.IsAttached);
            Assert.Null(bootloader.Image);
        }
    }
}
