/*
 * Drives complete firmware updates, from USB discovery through download and flashing to the device
 * being found again. The constructor hooks Usb.Changed to USBDeviceService.CheckForUsbDevices, so
 * attaching a device makes the program discover it, and Dispose removes that hook and unplugs
 * everything. Each test builds the scene, attaches devices and uses RunUntil until
 * GlobalDeviceManager lists them initialised. Inside an UpdateTests.DownloadServer scope it reads
 * the newest firmware list and then calls UpdateFirmware. Results are checked through the captured
 * "[ui]" lines, the drained ErrorInformer log lines, and the image and address each bootloader
 * received.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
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
using SFB;
using Stubs;
using Stubs.Devices;
using Xunit;
using static Tests.TestSetup;

namespace Tests
{
    public class FirmwareUpdateTests : IDisposable
    {
        /// <summary>
        /// UI trace lines of the form "[ui] Object.Property = value" that the assertions search;
        /// AssertNotified reads it under a lock because lines can be added while a test waits.
        /// </summary>
        private readonly List<string> ui = CaptureUi();

        public FirmwareUpdateTests()
        {
            // Each test instance adds its own handler, so this must stay paired with the removal
            // in Dispose; otherwise later tests would run the USB check once per leftover handler
            // on every change.
            Usb.Changed += USBDeviceService.CheckForUsbDevices;
        }

        public void Dispose()
        {
            // The handler is removed before UnplugAll, so the next test starts with an empty bus
            // and no subscription left over from this one.
            Usb.Changed -= USBDeviceService.CheckForUsbDevices;
            // Also waits for nothing: any device still rebooting is simply taken off the bus here.
            UnplugAll();
        }

        // The core scene; notifications left queued by earlier tests are dropped and the log queue emptied.
        private static void BuildScene()
        {
            BuildCoreScene();
            DialogBoxHandler.AddToNotificationQueueSuccess("", 0f, true);
            ErrorInformer.TakeQueuedLines();
        }

        // The newest firmware list, as the update check reads it from the download server.
        private static void ReadNewestFirmwareVersions()
        {
            // Private static methods can only be reached through reflection; if the method is
            // renamed, GetMethod returns null and Invoke throws, which fails every update test
            // here.
            typeof(SoftwareUpdateService).GetMethod("GetNewestFirmwareVersions", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
        }

        private static T Found<T>() where T : SimSportsDevice
        {
            // Listed but uninitialised devices count as absent, so the RunUntil loops wait for
            // initialisation and not just for enumeration; the result is null when no such device
            // exists.
            return GlobalDeviceManager.ConnectedSimSportsDevices.Values.OfType<T>().FirstOrDefault(d => d.Initialized);
        }

        // A file of the download server stand-in's copy (made when it starts).
        private static byte[] Served(string file)
        {
            // Reads from Root/downloads/firmware; a missing file throws, so a wrong name fails the
            // test instead of comparing against an empty array.
            return File.ReadAllBytes(Path.Combine(TestSetup.Root, "downloads", "firmware", file));
        }

        private static byte[] ServedImage(string key)
        {
            // Only the key varies between images, so for example "Wheelbase" selects the wheelbase
            // image the server hands out for this version.
            return Served($"Calvelin SimSports Firmware - {key} - 1.3.0.bin");
        }

        // Waits for the notification, then drops it so the next one shows at once.
        private void AssertNotified(string text)
        {
            // Polls for the exact notification line; 30 is the limit passed to RunUntil, and a
            // line never appearing ends the wait as a failure.
            RunUntil(() =>
            {
                lock (ui)
                {
                    return ui.Contains("[ui] Notification.Text.text = " + text);
                }
            }, 30);
            DialogBoxHandler.AddToNotificationQueueSuccess("", 0f, true);
        }

        [Fact]
        public void PedalUpdateRebootsToBootloaderFlashesImageAndPedalIsFoundAgain()
        {
            BuildScene();
            var standIn = new PedalStandIn();
            Usb.Attach(standIn);
            // UpdateFirmware is called only on an initialised pedal, so the test waits for
            // discovery to finish first.
            RunUntil(() => Found<SimSportsPedal>() != null);
            var pedal = Found<SimSportsPedal>();

            using (new UpdateTests.DownloadServer())
            {
                ReadNewestFirmwareVersions();
                // The call returns while the update carries on, which is why the flag can be
                // checked as true straight after it.
                pedal.UpdateFirmware();
                Assert.True(SoftwareUpdateService.IsUpdatingFirmware);
                // Waiting inside the using block keeps the download server up for the whole
                // download and flash.
                AssertNotified("Completed update of Pedals");
            }

            Assert.False(SoftwareUpdateService.IsUpdatingFirmware);
            // The pedal's bootloader must receive the served bytes unchanged, written at
            // 0x0800_8000.
            Assert.Equal(ServedImage("Pedal"), standIn.Bootloader.Image);
            Assert.Equal(0x0800_8000UL, standIn.Bootloader.ImageAddress);
            // The input locker is shown during the update, and its loading bar reaches 1 by the
            // end.
            Assert.Contains("[ui] InputLocker.Root.active = true", ui);
            Assert.Contains("[ui] InputLocker.LoadingBar.value = 1", ui);
            // After the reboot the old pedal object is disposed, and a new SimSportsPedal instance
            // is then discovered in its place.
            WaitFor(() => pedal.disposed);
            RunUntil(() => Found<SimSportsPedal>() != null);
            // TakeQueuedLines drains the queue, so this check sees every line logged since
            // BuildScene.
            Assert.Contains(ErrorInformer.TakeQueuedLines(), l => l.EndsWith("Firmware Download Progress: 100"));
        }

        [Fact]
        public void SteeringWheelUpdatesThroughWheelbaseCanBusThenWheelbaseOverUsb()
        {
            BuildScene();
            var standIn = new WheelbaseStandIn();
            var wheelNode = new SteeringWheelNodeStandIn();
            // The wheel is not on USB itself; it sits as a node behind the wheelbase and is
            // reached over the CAN bus.
            standIn.Nodes.Add(wheelNode);
            Usb.Attach(standIn);
            RunUntil(() => Found<SimSportsSteeringWheelWithDisplay>() != null);
            var wheel = Found<SimSportsSteeringWheelWithDisplay>();
            var wheelbase = Found<SimSportsWheelbase>();

            using (new UpdateTests.DownloadServer())
            {
                ReadNewestFirmwareVersions();
                // The wheel is updated through its wheelbase, and the image ends up in the wheel
                // node's bootloader.
                wheel.UpdateFirmware();
                AssertNotified("Completed update of Steering Wheel");
                Assert.False(SoftwareUpdateService.IsUpdatingFirmware);
                Assert.Equal(ServedImage("SteeringWheel"), wheelNode.Bootloader.Image);
                // The object must differ from the old one, which proves the wheel was dropped and
                // found again after flashing.
                RunUntil(() => Found<SimSportsSteeringWheelWithDisplay>() is { } found && found != wheel);
                // Once the wheel has rebooted, no CAN bootloader device may remain attached to the
                // wheelbase.
                Assert.Null(wheelbase.ConnectedCanBootloaderDevice);

                // The wheelbase is updated only after the wheel has come back, still inside the
                // download server scope.
                wheelbase.UpdateFirmware();
                AssertNotified("Completed update of Wheelbase");
            }

            Assert.Equal(ServedImage("Wheelbase"), standIn.Bootloader.Image);
            // The wheelbase image goes to 0x9000_0000, the same address the DFU test below
            // expects.
            Assert.Equal(0x9000_0000UL, standIn.Bootloader.ImageAddress);
            // Both devices must come back: a new wheelbase instance and, behind it, a wheel again.
            RunUntil(() => Found<SimSportsWheelbase>() is { } found && found != wheelbase && Found<SimSportsSteeringWheelWithDisplay>() != null);
        }

        [Fact]
        public void DevicesFoundInBootloaderModeUpdateFromThere()
        {
            BuildScene();
            // The old STM bootloader boots the second stage, the pedals' own bootloader, which boots the pedals.
            var pedal = new PedalStandIn { LegacyBootloader = true };
            // The pedal is put into bootloader mode before any scan, so the program first meets it
            // as a bootloader device.
            pedal.EnterBootloader();
            // This bootloader is kept because the pedal's bootloader is checked again at the end
            // for the pedal image, while this one must hold the second-stage file.
            var stmBootloader = pedal.Bootloader;
            var wheelbase = new WheelbaseStandIn();
            var wheelNode = new SteeringWheelNodeStandIn();
            var wheelBootloaderNode = new SteeringWheelBootloaderNodeStandIn(wheelNode);
            wheelbase.Nodes.Add(wheelBootloaderNode);
            Usb.Attach(wheelbase);
            // Two bootloader devices are expected: the pedal's and the wheel's, reached over CAN.
            RunUntil(() => GlobalDeviceManager.BootloaderDevices.Count == 2);
            var stmPedal = GlobalDeviceManager.BootloaderDevices.Values.OfType<SimSportsBootloaderPedal>().Single();
            var canWheel = GlobalDeviceManager.BootloaderDevices.Values.OfType<SimSportsBootloaderSteeringWheel>().Single();
            // The wheelbase must link to the same CAN bootloader object that the device manager
            // lists.
            Assert.Same(canWheel, Found<SimSportsWheelbase>().ConnectedCanBootloaderDevice);

            using (new UpdateTests.DownloadServer())
            {
                ReadNewestFirmwareVersions();
                canWheel.UpdateFirmware();
                AssertNotified("Completed update of Steering Wheel");
                // The CAN bootloader node itself receives the wheel image.
                Assert.Equal(ServedImage("SteeringWheel"), wheelBootloaderNode.Image);
                RunUntil(() => Found<SimSportsSteeringWheelWithDisplay>() != null);

                // The own bootloader id is waited for first, then the STM one is found.
                stmPedal.UpdateFirmware();
                AssertNotified("Completed update of Pedals");
            }

            // The old bootloader receives the second-stage bootloader file, and the pedal image
            // then goes to the pedal's bootloader at 0x0800_8000.
            Assert.Equal(Served("stm32f103vbi_bl_2nd_stage_dfu.bin"), stmBootloader.Image);
            Assert.Equal(ServedImage("Pedal"), pedal.Bootloader.Image);
            Assert.Equal(0x0800_8000UL, pedal.Bootloader.ImageAddress);
            // This message is shown between the two stages of the pedal update.
            Assert.Contains("[ui] InputLocker.Message.text = Bootloader update has been applied. Updating pedal software", ui);
            Assert.False(SoftwareUpdateService.IsUpdatingFirmware);
            // The update ends with a working pedal and no bootloader device left.
            RunUntil(() => Found<SimSportsPedal>() != null && GlobalDeviceManager.BootloaderDevices.IsEmpty);
        }

        // A wheelbase whose reboot to its bootloader never happens.
        private sealed class StuckWheelbase : WheelbaseStandIn
        {
            protected override byte[] HandleReport(byte[] report)
            {
                // Reports whose second byte is 0x0B get no reply; every other report is passed to
                // the normal handling.
                return report[1] == 0x0B ? null : base.HandleReport(report);
            }
        }

        [Fact]
        public void FailedUpdatesNotifyAndLeaveUpdateMode()
        {
            BuildScene();
            var standIn = new StuckWheelbase();
            // Two nodes with different ids: a normal wheel and a bootloader node that wraps a
            // second wheel.
            standIn.Nodes.Add(new SteeringWheelNodeStandIn(1));
            var bootloaderNode = new SteeringWheelBootloaderNodeStandIn(new SteeringWheelNodeStandIn(2));
            standIn.Nodes.Add(bootloaderNode);
            Usb.Attach(standIn);
            RunUntil(() => Found<SimSportsSteeringWheelWithDisplay>() != null && Found<SimSportsWheelbase>()?.ConnectedCanBootloaderDevice != null);
            var wheelbase = Found<SimSportsWheelbase>();
            var canBootloader = wheelbase.ConnectedCanBootloaderDevice;

            using (new UpdateTests.DownloadServer())
            {
                ReadNewestFirmwareVersions();
                // A wheel is not updated while its wheelbase has a CAN device in bootloader mode.
                Found<SimSportsSteeringWheelWithDisplay>().UpdateFirmware();
                // No notification is awaited here; the update simply ends, and the wheel remains
                // because it was never rebooted.
                WaitFor(() => !SoftwareUpdateService.IsUpdatingFirmware);
                Assert.NotNull(Found<SimSportsSteeringWheelWithDisplay>());

                // The CAN bootloader node is gone: its update is refused at the start.
                lock (standIn.Nodes)
                {
                    standIn.Nodes.Remove(bootloaderNode);
                }
                canBootloader.UpdateFirmware();
                AssertNotified("Failed to update Steering Wheel. Please try again, or check the knowledge base at support.vendor.example.");
                Assert.False(SoftwareUpdateService.IsUpdatingFirmware);

                // StuckWheelbase never reboots, so the program never sees the wheelbase in update
                // mode and reports this failure.
                wheelbase.UpdateFirmware();
                AssertNotified("Failed to update the device because it wasn't detected in update mode. Please try again, or check the knowledge base at support.vendor.example.");
                Assert.False(SoftwareUpdateService.IsUpdatingFirmware);
                // The input locker is hidden again after the failure.
                Assert.Contains("[ui] InputLocker.Root.active = false", ui);
            }

            // Offline and without installer files the firmware cannot be acquired.
            Usb.Detach(standIn);
            RunUntil(() => GlobalDeviceManager.ConnectedSimSportsDevices.IsEmpty);
            var pedal = new PedalStandIn();
            Usb.Attach(pedal);
            RunUntil(() => Found<SimSportsPedal>() != null);
            // No download server is running now, so the firmware download fails before anything is
            // sent to the pedal.
            Found<SimSportsPedal>().UpdateFirmware();
            AssertNotified("Failed to download the update. Please check your internet connection.");
            Assert.False(SoftwareUpdateService.IsUpdatingFirmware);
            // A failure at the download stage must not reboot the pedal.
            Assert.Equal(0, pedal.RebootCount);
            var lines = ErrorInformer.TakeQueuedLines();
            // The drained lines also hold the log entries from the two refusals earlier in this
            // test.
            Assert.Contains(lines, l => l.Contains("Can device host already has a device in bootloader mode"));
            Assert.Contains(lines, l => l.Contains("CAN update: start refused B200 | SteeringWheel"));
        }

        [Fact]
        public void DfuTestFlashesPickedImageOnWheelbaseBootloader()
        {
            BuildScene();
            // A wheelbase bootloader on its own on the bus, with the vendor and product ids,
            // strings and path that the DFU test looks for.
            var bootloader = new DfuBootloaderStandIn("wheelbase#dfu", 0x2433, 0xB300, "Calvelin SimSports", "Invicta Wheelbase - DFU", null);
            Usb.Attach(bootloader);
            var image = Path.Combine(TestSetup.Root, "dfu-test.bin");
            // Eight known bytes make the comparison with the flashed image exact.
            File.WriteAllBytes(image, new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 });
            // The next file pick returns this image without showing a dialog.
            StandaloneFileBrowser.NextPaths = new[] { image };

            Scene.Add<LibUsbDfuTest>("LibUsbDfuTest").doTest = true;
            // The bootloader leaving the bus is taken as the end of the flash; the wait is limited
            // to 5.
            RunUntil(() => !bootloader.IsAttached, 5);

            Assert.Equal(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 }, bootloader.Image);
            Assert.Equal(0x9000_0000UL, bootloader.ImageAddress);
            var lines = ErrorInformer.TakeQueuedLines();
            // Progress is logged from 0 to 100.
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
            // The lines are collected across polls because each TakeQueuedLines call drains the
            // queue, and the message might be taken in an earlier round.
            RunUntil(() =>
            {
                lines.AddRange(ErrorInformer.TakeQueuedLines());
                return lines.Any(l => l.EndsWith("Didn't find wheelbase in dfu mode"));
            }, 5);

            var bootloader = new DfuBootloaderStandIn("wheelbase#dfu", 0x2433, 0xB300, "Calvelin SimSports", "Invicta Wheelbase - DFU", null);
            Usb.Attach(bootloader);
            // An empty result means the pick was cancelled.
            StandaloneFileBrowser.NextPaths = Array.Empty<string>();
            test.doTest = true;
            // NextPaths becomes null once the pick has been used, which shows the test ran this
            // far.
            RunUntil(() => StandaloneFileBrowser.NextPaths == null, 5);
            // After a cancelled pick the bootloader stays attached and receives no image.
            Assert.True(bootloader.IsAttached);
            Assert.Null(bootloader.Image);
        }
    }
}
