using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using Color = System.Drawing.Color;
using System.IO;
using System.Linq;
using Assets.Race_Hub_Scripts.SimSportsDevices;
using QuavaVex.Services.SoftwareUpdate;
using QuavaVex.SimSportsDevices;
using QuavaVex.SimSportsDevices.Devices;
using QuavaVex.SimSportsDevices.Devices.BootloaderDevices;
using QuavaVex.SimSportsDevices.Devices.Display;
using QuavaVex.SimSportsDevices.Devices.Wheel;
using QuavaVex.SimSportsDevices.Manager;
using Race_Hub_Scripts.SimSportsDevices.DataObjects.Display;
using Stubs;
using Stubs.Devices;
using UnityEngine;
using Xunit;
using static Tests.TestSetup;

namespace Tests
{
    public class DeviceTests : IDisposable
    {
        /// <summary>
        /// Console output is captured so tests can search the program's log lines.
        /// </summary>
        private readonly StringWriter _log = CaptureConsole();
        /// <summary>
        /// Concurrent because the manager may raise events while scanning on other threads; OnMain
        /// records where each one arrived.
        /// </summary>
        private readonly ConcurrentQueue<(DeviceChangedEventArgs Args, bool OnMain)> _events = new ConcurrentQueue<(DeviceChangedEventArgs, bool)>();
        private readonly WheelbaseStandIn _wheelbase = new WheelbaseStandIn();
        private readonly WheelDisplayStandIn _display = new WheelDisplayStandIn();

        public DeviceTests()
        {
            _wheelbase.Nodes.Add(new SteeringWheelNodeStandIn());
            BuildCoreScene();
            GlobalDeviceManager.MediatorDeviceChangedEvent += OnDeviceChanged;
            Player.RunFrame();
        }

        // Everything leaves the bus; the program lets go of it.
        public void Dispose()
        {
            // Doubles as a check: a test fails in teardown if UnplugAll returns false.
            Assert.True(UnplugAll());
            GlobalDeviceManager.MediatorDeviceChangedEvent -= OnDeviceChanged;
        }

        private void OnDeviceChanged(object sender, DeviceChangedEventArgs args)
        {
            // The thread is read when the event is raised, since a later check would only see the
            // test thread.
            _events.Enqueue((args, Player.IsMainThread));
        }

        private static T Connected<T>() where T : SimSportsDevice
        {
            // Returns null when no device of the type is connected, which the Scan predicates rely
            // on.
            return GlobalDeviceManager.GetAllDevicesOfType<T>().FirstOrDefault();
        }

        // Wheelbase with its steering wheel on CAN, and the wheel's display, found and initialised.
        private (SimSportsWheelbase, SimSportsSteeringWheelWithDisplay, SimSportsDisplayInWheel) ConnectWheelSet()
        {
            Usb.Attach(_wheelbase);
            Usb.Attach(_display);
            // The display only has to be present, not Initialized; its link to the wheel is
            // checked by the tests that use this.
            Scan(() => Connected<SimSportsWheelbase>() is { Initialized: true } && Connected<SimSportsSteeringWheelWithDisplay>() is { Initialized: true } &&
                       Connected<SimSportsDisplayInWheel>() != null);
            return (Connected<SimSportsWheelbase>(), Connected<SimSportsSteeringWheelWithDisplay>(), Connected<SimSportsDisplayInWheel>());
        }

        [Fact]
        public void ScanFindsWheelbaseCanWheelAndDisplayInitialisesThemAndRaisesAddedOnTheMainThread()
        {
            var (wheelbase, wheel, display) = ConnectWheelSet();

            Assert.Equal(("1.2.0", "1.0.0", "WB00000001"), (wheelbase.GetFirmwareString(), wheelbase.BootloaderVersion.PresentableString, wheelbase.SerialNumber));
            Assert.Equal(("1.2.0", "1.0.0", "SW00000001"), (wheel.GetFirmwareString(), wheel.BootloaderVersion.PresentableString, wheel.SerialNumber));
            // The wheel is reached through the wheelbase's CAN bus, not directly over USB.
            Assert.Equal(SimDeviceUsbConnectionType.HiCan, wheel.UsbConnectionType);
            Assert.Equal(new SimSportsDevice[] { wheel }, wheelbase.ConnectedCanDevices);
            Assert.Same(wheel, display.SteeringWheelWithDisplay);
            // The display is expected to take its serial from its wheel, SW00000001, and to share
            // the wheel's FirmwareVersion object.
            Assert.Equal(("SW00000001", 1u, (ushort)800, true, true), (display.SerialNumber, display.frameSkipCount, display.Brightness, display.BacklightState, display.ReadyToTransmitImages));
            Assert.Same(wheel.FirmwareVersion, display.FirmwareVersion);
            // Where is deferred, so every check by RunUntil counts the queue again and sees events
            // that arrive late.
            var added = _events.Where(e => e.Args.eventType == DeviceChangedEventType.Added);
            RunUntil(() => added.Count() == 3, 2);
            Assert.All(_events, e => Assert.True(e.OnMain));
            // Sorted because the three Added events may come in any order.
            Assert.Equal(new[] { SimDeviceType.Wheelbase, SimDeviceType.SteeringWheel, SimDeviceType.Display },
                added.Select(e => e.Args.deviceIdentifier.DeviceType).OrderBy(x => x));
        }

        [Fact]
        public void UnplugDiscardsDevicesAndTheirCanWheelAndAReplugFindsTheDisplayAgain()
        {
            var (wheelbase, wheel, display) = ConnectWheelSet();
            // Waits for the three Added events of the connect, then clears them so only unplug and
            // replug events are counted.
            Player.Run(() => _events.Count == 3, 2);
            _events.Clear();

            Usb.Detach(_display);
            // The old display object must be disposed; the replug below gives a new one.
            Scan(() => Connected<SimSportsDisplayInWheel>() == null && display.disposed);
            Usb.Attach(_display);
            // The new display must be linked again to the wheel that stayed connected.
            Scan(() => Connected<SimSportsDisplayInWheel>() is { SteeringWheelWithDisplay: not null });

            Usb.Detach(_wheelbase);
            // Unplugging the wheelbase must also drop and dispose its CAN wheel.
            Scan(() => Connected<SimSportsWheelbase>() == null && Connected<SimSportsSteeringWheelWithDisplay>() == null && wheelbase.disposed && wheel.disposed);
            Assert.Empty(wheelbase.ConnectedCanDevices);
            // The display is a separate USB device, so it stays listed even without its wheel.
            Assert.NotNull(Connected<SimSportsDisplayInWheel>());
            RunUntil(() => _events.Count == 4, 2);
            // Display removed, display added, then wheelbase and wheel removed, in that order.
            Assert.Equal(new[] { DeviceChangedEventType.Removed, DeviceChangedEventType.Added, DeviceChangedEventType.Removed, DeviceChangedEventType.Removed },
                _events.Select(e => e.Args.eventType));
            Assert.All(_events, e => Assert.True(e.OnMain));
        }

        [Fact]
        public void CanNodeListFollowsTheWheelIntoItsBootloaderAndOffTheBus()
        {
            var (wheelbase, wheel, _) = ConnectWheelSet();

            // Once the wheel is in its bootloader, the wheelbase must hold it as its CAN
            // bootloader device, and the wheel must leave the connected list.
            wheel.EnterBootloaderMode();
            Scan(() => wheelbase.ConnectedCanBootloaderDevice != null && Connected<SimSportsSteeringWheelWithDisplay>() == null);
            var bootloader = Assert.IsType<SimSportsBootloaderSteeringWheel>(wheelbase.ConnectedCanBootloaderDevice);
            Assert.Equal((1, true), (bootloader.CanPidVidHolder.CanNodeId, bootloader.isCanDevice));
            // The bootloader must also appear in the global bootloader list under its hash id.
            Assert.Same(bootloader, GlobalDeviceManager.BootloaderDevices[bootloader.GetDeviceHashId()]);
            Assert.Empty(wheelbase.ConnectedCanDevices);

            _wheelbase.Nodes.Clear();
            Scan(() => wheelbase.ConnectedCanBootloaderDevice == null);
            Assert.True(bootloader.Disposed);
            Assert.Empty(GlobalDeviceManager.BootloaderDevices);

            // A fresh wheel node must come back as an initialised wheel and leave again when the
            // list is cleared.
            _wheelbase.Nodes.Add(new SteeringWheelNodeStandIn());
            Scan(() => Connected<SimSportsSteeringWheelWithDisplay>() is { Initialized: true });
            Assert.Single(wheelbase.ConnectedCanDevices);
            _wheelbase.Nodes.Clear();
            Scan(() => Connected<SimSportsSteeringWheelWithDisplay>() == null);
            Assert.Empty(wheelbase.ConnectedCanDevices);
        }

        [Fact]
        public void DisplayWithoutAWheelIsDiscardedAfterFiveSeconds()
        {
            // The display alone, with no wheelbase to supply its wheel.
            Usb.Attach(_display);
            var watch = Stopwatch.StartNew();
            Scan(() => _log.ToString().Contains("Discarded Wheel Display"), 10);

            // The display is expected to be dropped after about five seconds; the upper bound
            // leaves time for the scan to notice.
            Assert.InRange(watch.Elapsed.TotalSeconds, 4.9, 9);
            Assert.Contains("Wheel Display Is waiting for wheel | Serial Number SW00000001", _log.ToString());
            // Nothing may be left in either list, and no Added event may ever have been raised.
            Assert.True(GlobalDeviceManager.ConnectedSimSportsDevices.IsEmpty && GlobalDeviceManager.InitializingSimSportsDevices.IsEmpty);
            Assert.DoesNotContain(_events, e => e.Args.eventType == DeviceChangedEventType.Added);
        }

        [Fact]
        public void TouchAndRgbChangesRaiseOnePropertyEventPerChange()
        {
            var (wheelbase, _, display) = ConnectWheelSet();
            var events = new ConcurrentQueue<DevicePropertyEventArgs>();
            display.PropertyChangedEvent += (s, e) => events.Enqueue(e);
            wheelbase.PropertyChangedEvent += (s, e) => events.Enqueue(e);

            _display.Touch(true, 100, 2000);
            display.DisplayCommunicationService.GetDisplayTouchInputWithAction();
            // A second read of the same touch must not raise another event.
            display.DisplayCommunicationService.GetDisplayTouchInputWithAction();
            // Waits for the communicator to go idle so no late event is counted below.
            WaitFor(() => events.Count == 1 && display.DeviceCommunicator.IsQueueEmptyAndTasksDone(), 2000);
            var touch = Assert.IsType<DisplayTouchStatus>(events.Single().value);
            Assert.Equal((true, (ushort)100, (ushort)479), (touch.Touched, touch.X, touch.Y));
            // Setting the touch that was already reported raises no event; 5,6 does, which with
            // RGB makes three events after the first.
            display.SetTouchInput(100, 479);
            display.SetTouchInput(5, 6);
            // Color here is System.Drawing.Color, through the alias at the top of the file, not
            // UnityEngine's.
            wheelbase.RGB = Color.Red;

            Assert.Equal(new[] { DevicePropertyEventType.TouchInput, DevicePropertyEventType.TouchInput, DevicePropertyEventType.RGB },
                events.Select(e => e.property));
            Assert.Equal(Color.Red, events.Last().value);

            display.PrepareForDispose();
            // The display must stop talking to the device before it reports ReadyToDispose.
            WaitFor(() => display.ReadyToDispose, 2000);
            Assert.True(display.DisplayCommunicationService.HaltCommunication);
        }

        [Fact]
        public void BootloadersAreListedWithTheirInfoAndPedalDescriptorsChecked()
        {
            // The first two share a VID and PID and differ only in manufacturer and description;
            // the stranger has another VID and is not expected in the list, so three of four
            // appear.
            var known = new DfuBootloaderStandIn("usb#pedals-dfu", 0x0483, 0xDF11, "Calvelin SimSports", "Pedals - DFU", null);
            var unknown = new DfuBootloaderStandIn("usb#other-dfu", 0x0483, 0xDF11, "Some Maker", "STM32 BOOTLOADER", null);
            var wheelbase = new DfuBootloaderStandIn("usb#wheelbase-dfu", 0x2433, 0xB300, "Calvelin SimSports", "Invicta Wheelbase - DFU", null);
            var stranger = new DfuBootloaderStandIn("usb#stranger-dfu", 0x1234, 0xB300, "Some Maker", "Other DFU", null);
            foreach (var device in new[] { known, unknown, wheelbase, stranger })
            {
                Usb.Attach(device);
            }

            Scan(() => GlobalDeviceManager.BootloaderDevices.Count == 3);
            var listed = GlobalDeviceManager.BootloaderDevices.Values.ToDictionary(x => x.UsbDeviceInfo.DevicePath);
            Assert.False(listed["usb#pedals-dfu"].GetUnsafeFlag());
            // A bootloader with an unknown description is still listed as a pedal bootloader, but
            // flagged unsafe.
            Assert.True(listed["usb#other-dfu"].GetUnsafeFlag());
            Assert.IsType<SimSportsBootloaderPedal>(listed["usb#other-dfu"]);
            // VID and PID as four hex digits, then path, manufacturer and description, as shown.
            Assert.Equal("2433:B300 | Path: usb#wheelbase-dfu \nManufacturer: Calvelin SimSports | Description: Invicta Wheelbase - DFU",
                Assert.IsType<SimSportsBootloaderWheelBase>(listed["usb#wheelbase-dfu"]).GetDeviceInfoString());

            Usb.Detach(wheelbase);
            Scan(() => GlobalDeviceManager.BootloaderDevices.Count == 2);
            // The object kept from the earlier listing must be disposed once its device is
            // unplugged.
            Assert.True(listed["usb#wheelbase-dfu"].Disposed);
        }

        [Fact]
        public void TooOldUpdatableFirmwareStopsAsPendingAndSilentFirmwareIsDiscarded()
        {
            // A second wheelbase at its own path that gives no firmware version.
            var silent = new WheelbaseStandIn("hid#silent-wheelbase") { ReportsFirmware = false };
            // Firmware 0.0 is older than what the update check below finds, so it is expected to
            // end up pending.
            _wheelbase.FirmwareMinor = 0;
            _wheelbase.FirmwareMajor = 0;
            // The server runs only for the check; the tests below rely on the result it leaves
            // behind.
            using (new UpdateTests.DownloadServer())
            {
                UpdateTests.RunUpdateCheck();
            }

            Usb.Attach(_wheelbase);
            Usb.Attach(silent);
            // The silent wheelbase is expected to be discarded, and the pending one to stay
            // connected but not Initialized.
            Scan(() => Connected<SimSportsWheelbase>() != null && _log.ToString().Contains("Wheelbase firmware version was null - discarding"));

            var wheelbase = Connected<SimSportsWheelbase>();
            Assert.Equal((UpdateState.pending, false), (wheelbase.FirmwareVersion.UpdateState, wheelbase.Initialized));
            Assert.Contains("Wheelbase firmware is pending - stopping initialization", _log.ToString());
            Assert.Single(GlobalDeviceManager.GetAllDevicesOfType<SimSportsWheelbase>());
            // Neither wheelbase may be left in the initializing list.
            Assert.True(GlobalDeviceManager.InitializingSimSportsDevices.IsEmpty);
        }
    }
}
