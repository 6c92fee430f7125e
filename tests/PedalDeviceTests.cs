using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Assets.Race_Hub_Scripts.SimSportsDevices.DataObjects.FirmwareVersions;
using Host;
using Mediators.LedRendering;
using QuavaVex.Services.DAO;
using QuavaVex.SimSportsDevices.Devices.Pedals;
using QuavaVex.SimSportsDevices.Manager;
using QuavaVex.Utils;
using Race_Hub_Scripts.SimSportsDevices.DataObjects.Pedals;
using ServicesAndManagers;
using Stubs;
using Stubs.Devices;
using UnityEngine;
using Xunit;
using static Tests.TestSetup;
using DrawingColor = System.Drawing.Color;

namespace Tests
{
    public class PedalDeviceTests : IDisposable
    {
        /// <summary>
        /// The program's console log, which tests search for failure and refusal messages.
        /// </summary>
        private readonly StringWriter _log = CaptureConsole();
        /// <summary>
        /// The last plugged device; Dispose uses it to wait out a reboot.
        /// </summary>
        private PedalStandIn _device;

        public void Dispose()
        {
            // A rebooting pedal comes back first; then everything leaves the bus and the program lets go of it.
            SpinWait.SpinUntil(() => _device == null || _device.RebootCount == 0 || _device.IsAttached, 2000);
            UnplugAll();
        }

        private static SimSportsPedal Found()
        {
            // Unlike the firmware tests, this returns the first pedal listed, initialised or not,
            // so callers check Initialized themselves.
            return GlobalDeviceManager.ConnectedSimSportsDevices.Values.OfType<SimSportsPedal>().FirstOrDefault();
        }

        // Plugs a pedal stand-in in and lets USBDeviceService find and initialise it on a running player loop.
        private SimSportsPedal Connect(Action<PedalStandIn> configure = null)
        {
            Player.Reset();
            Scene.BuildCore();
            Scene.Add<SoftwareUpdateManager>("SoftwareUpdateManager");
            Player.RunFrame();
            // Firmware 2.5.2 is one of the version-based firmwares for which the first test
            // expects every feature to be supported.
            _device = new PedalStandIn { FirmwareMajor = 2, FirmwareMinor = 5, FirmwareBuild = 2 };
            configure?.Invoke(_device);
            // Connect returns only after initialisation, so its reads of version, serial and
            // layout have completed.
            Plug(_device, () => Found() is { Initialized: true });
            return Found();
        }

        // Everything queued on the pedal before this has run.
        private static void Fence(SimSportsPedal pedal)
        {
            // Commands run in queue order, so the marker running proves all earlier commands ran;
            // the flag is set on the worker thread and polled here.
            var done = false;
            pedal.analogService.AddDummyCommandToQueue(() => done = true);
            WaitFor(() => done);
        }

        [Fact]
        public void InitialisationReadsVersionSerialHardwareIdPositionsAndLayout()
        {
            var pedal = Connect(d =>
            {
                d.HardwareId = (byte)SimSportsPedalHardwareId.Initium;
                // Changing pin 2's position to 3 shows that positions are read from the device:
                // the result is 1, 1, 3.
                d.Positions[2] = 3;
            });

            Assert.Equal("2.5.2", pedal.GetFirmwareString());
            Assert.Equal("1.0.0", pedal.BootloaderVersion.PresentableString);
            Assert.Equal("PD00000001", pedal.SerialNumber);
            Assert.Equal(SimSportsPedalHardwareId.Initium, pedal.MechOverridesContainer.HwIdActual);
            Assert.Equal(new byte[] { 1, 1, 3 }, pedal.analogSettings.AnalogPins.Select(p => p.PedalPosition));
            Assert.Equal(PedalLedLayoutType.LedLayoutStrip, pedal.ActualMechLayout.LedLayout);
            // The strip layout gives 45 LEDs, the count the LED frame test spreads over three
            // reports.
            Assert.Equal(45, pedal.Leds.Count);
            Assert.True(pedal.SupportedFeatures.Values.All(x => x));
        }

        [Fact]
        public void DateFirmwareIsParsedFromTheDateStringAndFailedRepliesAreLoggedNotApplied()
        {
            // A date-based firmware is parsed from the date string and enables none of the
            // features.
            var pedal = Connect(d => d.DateFirmware = true);
            var version = Assert.IsType<DateBasedFirmwareVersion>(pedal.FirmwareVersion);
            Assert.Equal("2021-08-25 12:00:00", version.PresentableString);
            Assert.True(pedal.SupportedFeatures.Values.All(x => !x));

            var profile = pedal.currentProfileGuid;
            // With the device detached, all three commands fail; the version object and profile id
            // must stay as they were, and each failure is logged by name.
            Usb.Detach(_device);
            pedal.PedalGeneralFunctionsService.GetFirmwareVersionWithAction();
            pedal.PedalGeneralFunctionsService.GetGameProfileIDWithAction();
            pedal.PedalGeneralFunctionsService.SetGameProfileIDWithAction(Guid.NewGuid());
            Fence(pedal);

            Assert.Same(version, pedal.FirmwareVersion);
            Assert.Equal(profile, pedal.currentProfileGuid);
            var log = _log.ToString();
            Assert.Contains("GetFirmwareVersion - communication was not successful", log);
            Assert.Contains("GetGameProfileID - communication was not successful", log);
            Assert.Contains("SetGameProfileID - communication was not successful", log);
        }

        [Fact]
        public void ReadFlashStoresOneByteAPerAddress()
        {
            var pedal = Connect();
            // Known bytes are placed at 0x1234 in the device's flash.
            new byte[] { 7, 8, 9 }.CopyTo(_device.Flash, 0x1234);

            // The end address is not included: 0x1234 to 0x1237 yields the three bytes, one per
            // address.
            pedal.analogService.ReadFlash(0x1234, 0x1237);
            Fence(pedal);
            Assert.Equal(new byte[] { 7, 8, 9 }, pedal.flashContents);

            // An equal start and end gives an empty result.
            pedal.analogService.ReadFlash(5, 5);
            Fence(pedal);
            Assert.Empty(pedal.flashContents);
        }

        [Fact]
        public void FactoryDefaultsSetTheHardwareIdAndRebootOnlyWhenAsked()
        {
            var pedal = Connect();
            var service = pedal.PedalGeneralFunctionsService;
            // ABS is switched on first, so that clearing it proves the factory defaults were
            // applied.
            service.SetAbsWithAction(true);
            service.SetFactoryDefaults((byte)SimSportsPedalHardwareId.PreCommonRacingPedals);
            WaitFor(() => _device.HardwareId == 3, 2000);
            Assert.False(_device.Abs);
            service.GetHardwareIdWithAction();
            Fence(pedal);
            Assert.Equal(SimSportsPedalHardwareId.PreCommonRacingPedals, pedal.MechOverridesContainer.HwIdActual);
            // Without rebootDevice, the pedal is not rebooted.
            Assert.Equal(0, _device.RebootCount);

            service.SetFactoryDefaults((byte)SimSportsPedalHardwareId.Invicta, rebootDevice: true);
            WaitFor(() => _device.RebootCount == 1, 2000);
            // With a reboot, the hardware id is still written first.
            Assert.Equal(1, _device.HardwareId);
        }

        [Fact]
        public void SerialOfTenCharactersIsWrittenOtherLengthsAreRefusedBeforeSending()
        {
            var pedal = Connect();
            // The five-character serial is refused and logged with its length, without being sent;
            // the ten-character one reaches both the device and the pedal object.
            pedal.PedalGeneralFunctionsService.SetProductSerial("SHORT");
            pedal.PedalGeneralFunctionsService.SetProductSerial("PD12345678");
            Fence(pedal);

            Assert.Contains("Incorrect serial number lenght: 5", _log.ToString());
            Assert.Equal("PD12345678", _device.Serial);
            Assert.Equal("PD12345678", pedal.SerialNumber);
        }

        [Fact]
        public void RebootWithDiscardRemovesThePedalWhichIsFoundAgainWhenBack()
        {
            var pedal = Connect();
            // discardDevice removes the pedal from the manager before the reboot.
            pedal.PedalGeneralFunctionsService.RebootDeviceWithAction(discardDevice: true);

            RunUntil(() => Found() == null, 5);
            // The stand-in handles the reboot on its own thread.
            WaitFor(() => _device.RebootCount == 1, 2000);
            WaitFor(() => _device.IsAttached, 2000);
            // A new scan finds the pedal again as a new object.
            Scan(() => Found() is { Initialized: true });
            Assert.NotSame(pedal, Found());
        }

        [Fact]
        public void OverridesChangeTheActualLayoutAfterTheNextReadAndRgbIsSkippedWithoutLeds()
        {
            var pedal = Connect();
            // Only the DeviceOverrides event is kept, to show that reading the overrides raises
            // it.
            DevicePropertyEventArgs overridesEvent = null;
            pedal.PropertyChangedEvent += (_, e) =>
            {
                if (e.property == DevicePropertyEventType.DeviceOverrides)
                {
                    overridesEvent = e;
                }
            };
            var service = pedal.PedalGeneralFunctionsService;
            // Layout 0 and an Initium hall brake variant are set as overrides; until they are read
            // back, the pedal still reports LEDs.
            service.SetMechOverrideWithAction(MechOverridePropertyType.LedLayout, 0);
            service.SetMechOverrideWithAction(MechOverridePropertyType.BrakeVariant, (byte)PedalBrakeVariant.BrakeVariantInitiumHall);
            Fence(pedal);
            Assert.True(pedal.HasLeds());

            service.GetMechOverridesWithAction();
            service.GetMechLayoutWithAction();
            // SetRGB runs after the re-read, while the pedal has no LEDs, so nothing is sent and
            // the device keeps its white colour.
            pedal.LEDService.SetRGB(DrawingColor.Red, compensateColor: false);
            Fence(pedal);

            Assert.NotNull(overridesEvent);
            // MechLayout keeps the raw load cell brake, while ActualMechLayout applies the
            // override; it uses no bar and no longer has LEDs.
            Assert.Equal(PedalBrakeVariant.BrakeVariantLoadCell, pedal.MechLayout.BrakeVariant);
            Assert.Equal(PedalBrakeVariant.BrakeVariantInitiumHall, pedal.ActualMechLayout.BrakeVariant);
            Assert.False(pedal.UsesBar());
            Assert.False(pedal.HasLeds());
            Assert.Empty(pedal.Leds);
            Assert.Equal(DrawingColor.White.ToArgb(), _device.Rgb.ToArgb());
        }

        [Fact]
        public void AbsSetIsReadBack()
        {
            var pedal = Connect();
            pedal.PedalGeneralFunctionsService.SetAbsWithAction(true);
            pedal.PedalGeneralFunctionsService.GetAbsWithAction();
            Fence(pedal);

            Assert.True(_device.Abs);
            Assert.True(pedal.AbsActive);
        }

        [Fact]
        public void GameProfileIdSetIsReadBack()
        {
            var pedal = Connect();
            var profile = Guid.NewGuid();
            pedal.PedalGeneralFunctionsService.SetGameProfileIDWithAction(profile);
            Fence(pedal);
            // The local value is cleared first, so the later read must restore it from the device.
            pedal.currentProfileGuid = Guid.Empty;
            pedal.PedalGeneralFunctionsService.GetGameProfileIDWithAction();
            Fence(pedal);

            Assert.Equal(profile, _device.ProfileId);
            Assert.Equal(profile, pedal.currentProfileGuid);
        }

        [Fact]
        public void LedFrameOf45LedsGoesOutInThreeReportsWithCompensatedColours()
        {
            var pedal = Connect();
            for (var i = 0; i < pedal.Leds.Count; i++)
            {
                // A gradient over all 45 LEDs: red rises from 0 to 1 as i runs to 44, blue falls,
                // and green stays at 0.5.
                pedal.Leds[i].Color = new UnityEngine.Color(i / 44f, 0.5f, 1f - i / 44f);
            }

            // Fetched before sending, so the test can check afterwards that the buffer is
            // released.
            var buffer = LedMediatorPedals.GetBufferForTransmission();
            pedal.LEDService.SetAllLedsWithAction(useReplacementQueue: false);
            Fence(pedal);

            // 45 LEDs go out in three reports, and the device receives the compensated colours in
            // order.
            WaitFor(() => _device.LedReports == 3, 2000);
            var expected = pedal.Leds.Select(l => ConverterUtil.ConvertUnityColorToSystemColor(ColorUnityColorToLEDConversionUtil.GetLEDColor(l.Color)).ToArgb());
            WaitFor(() => expected.SequenceEqual(_device.Leds.Select(c => c.ToArgb())), 2000);
            Assert.False(buffer.isBeingTransmitted);
        }

        [Fact]
        public void RgbIsSetCompensatedAndReadFromThePedal()
        {
            var pedal = Connect();
            object shown = null;
            pedal.PropertyChangedEvent += (_, e) => shown = e.property == DevicePropertyEventType.RGB ? e.value : shown;
            pedal.LEDService.SetRGB(DrawingColor.FromArgb(255, 128, 0));
            Fence(pedal);
            // The expected value passes through the same conversion chain as the pedal: to a Unity
            // colour, through LED compensation, and back.
            var compensated = ConverterUtil.ConvertUnityColorToSystemColor(
                ColorUnityColorToLEDConversionUtil.GetLEDColor(ConverterUtil.ConvertSystemColorToUnityColor(DrawingColor.FromArgb(255, 128, 0))));
            Assert.Equal(compensated.ToArgb(), _device.Rgb.ToArgb());
            Assert.Equal(compensated, shown);

            // Reading back applies no compensation; the device value arrives unchanged.
            _device.Rgb = DrawingColor.FromArgb(1, 2, 3);
            pedal.LEDService.GetRGB();
            Fence(pedal);
            Assert.Equal(DrawingColor.FromArgb(1, 2, 3), pedal.RGB);
        }

        [Fact]
        public void WorkerRunsPrimaryThenReplacementThenLedDropsWhenFullAndEndsOnDispose()
        {
            var pedal = Connect();
            var dao = pedal.DeviceCommunicator;
            var gate = new ManualResetEventSlim();
            var order = new ConcurrentQueue<string>();
            var ran = 0;
            // Each queued action past 100 logs a stack trace, so filling the queue takes seconds.
            dao.AddToQueue(() => gate.Wait(30000));
            try
            {
                // A queue count of 0 shows the blocking action has been taken off the queue and is
                // running.
                WaitFor(() => dao.QueueCount() == 0, 2000);
                dao.SendAllLeds(() => order.Enqueue("led"));
                // Only the latest replacement command of a kind is kept, so "stale input" never
                // runs.
                dao.AddToUniqueReplacementQueue(UniqueReplacementQueueCommand.GetInput, () => order.Enqueue("stale input"));
                dao.AddToUniqueReplacementQueue(UniqueReplacementQueueCommand.GetInput, () => order.Enqueue("input"));
                dao.AddToQueue(() => order.Enqueue("primary"));
                // Of the 501 counting actions, 500 run and one is refused with a log line, because
                // the queue is over its limit.
                for (var i = 0; i < 501; i++)
                {
                    dao.AddToQueue(() => Interlocked.Increment(ref ran));
                }
            }
            finally
            {
                // The gate is released in finally, so a failure while filling cannot leave the
                // worker blocked for 30 seconds.
                gate.Set();
            }

            WaitFor(() => order.Count == 3);
            // Once the gate opens, the primary queue runs before the replacement queue, and the
            // LED send runs last.
            Assert.Equal(new[] { "primary", "input", "led" }, order);
            Assert.Equal(500, ran);
            Assert.Contains("queue is over 500 long - action was not added", _log.ToString());

            // A throwing specified or queued action is logged; the worker goes on and is not left busy.
            dao.SetExecuteSpecifiedAction(() =>
            {
                // The action removes itself before throwing, so it runs once, and Fence then
                // proves the worker keeps working.
                dao.UnsetExecuteSpecifiedAction();
                throw new InvalidOperationException();
            });
            Fence(pedal);
            dao.AddToQueue(() => throw new InvalidOperationException());
            WaitFor(dao.IsQueueEmptyAndTasksDone);

            var watch = Stopwatch.StartNew();
            // Dispose must stop the worker in under 1200 ms.
            dao.Dispose();
            Assert.True(watch.ElapsedMilliseconds < 1200);
        }

        [Fact]
        public void ArrayUtilTakesColumnsRowsAndComparesArrays()
        {
            var grid = new[,] { { 1, 2, 3 }, { 4, 5, 6 } };
            // Column 1 of the grid is 2, 5; row 1 is 4, 5, 6.
            Assert.Equal(new[] { 2, 5 }, ArrayUtil.GetColumn(grid, 1));
            Assert.Equal(new[] { 4, 5, 6 }, ArrayUtil.GetRow(grid, 1));
            Assert.True(ArrayUtil.SequenceEquals(new[] { 1, 2 }, new[] { 1, 2 }));
            Assert.False(ArrayUtil.SequenceEquals(new[] { 1, 2 }, new[] { 1, 2, 3 }));
            // The end index is not included: SubArray(1, 3) gives the elements at 1 and 2.
            Assert.Equal(new[] { 2, 3 }, new[] { 1, 2, 3, 4 }.SubArray(1, 3));
            // Each ushort becomes two bytes, low byte first, so 0x1234 gives 0x34, 0x12.
            Assert.Equal(new byte[] { 0x34, 0x12 }, new ushort[] { 0x1234 }.ToByteShiftedByteArray());
            // Bit 0 comes first: 5, binary 101, gives true, false, true.
            Assert.Equal(new[] { true, false, true }, ArrayUtil.BitfieldToBooleans(5).Take(3));
            var seen = 0;
            new[] { 1, 2, 3 }.ForEach(x => seen += x);
            Assert.Equal(6, seen);
        }

        [Fact]
        public void ArrayUtilRefusesBadRangesAndOversizedCopies()
        {
            var source = new[] { 1, 2, 3 };
            // Null is returned when the start is past the end, negative, equal to the length, or
            // when the end is beyond the length.
            Assert.Null(source.SubArray(2, 1));
            Assert.Null(source.SubArray(-1, 2));
            Assert.Null(source.SubArray(3, 3));
            Assert.Null(source.SubArray(0, 4));
            // A copy that would run past the end is refused and leaves the array unchanged; the
            // same two values fit from index 1.
            source.Set(new[] { 9, 9 }, 2);
            Assert.Equal(new[] { 1, 2, 3 }, source);
            source.Set(new[] { 9, 9 }, 1);
            Assert.Equal(new[] { 1, 9, 9 }, source);
        }

        [Fact]
        public void HardIdReplyCheckAcceptsOnlyTheFullExpectedPattern()
        {
            // A 64-byte request and a 65-byte reply that starts with 2, has hardID[7] at index 8,
            // ends with 0 and otherwise repeats the sent bytes.
            var sent = Enumerable.Repeat((byte)7, 64).ToArray();
            var reply = Enumerable.Repeat((byte)7, 65).ToArray();
            reply[0] = 2;
            reply[8] = ArrayUtil.hardID[7];
            reply[64] = 0;
            Assert.True(ArrayUtil.CheckHardIdReturnDataForMatch(sent, reply));

            // A reply or request one byte short, a null reply, one changed reply byte, or one
            // changed request byte each causes a mismatch.
            Assert.False(ArrayUtil.CheckHardIdReturnDataForMatch(sent, reply[..64]));
            Assert.False(ArrayUtil.CheckHardIdReturnDataForMatch(sent[..63], reply));
            Assert.False(ArrayUtil.CheckHardIdReturnDataForMatch(sent, null));
            reply[30] = 8;
            Assert.False(ArrayUtil.CheckHardIdReturnDataForMatch(sent, reply));
            sent[4] = 60;
            Assert.False(ArrayUtil.CheckHardIdReturnDataForMatch(sent, reply));
        }

        [Fact]
        public void AnalogSettersReachThePedalAndAreReadBack()
        {
            var pedal = Connect();
            var analog = pedal.analogService;
            analog.SetCalibrationMin(0, 5000);
            analog.SetCalibrationMax(0, 55000);
            analog.SetDeadzoneMin(0, 3);
            analog.SetDeadzoneMax(0, 4);
            analog.SetResponseCurveActiveState(0, true);
            // Eleven curve points i*i*65535/100 arrive at the device as the percentages i*i, from
            // 0 to 100.
            analog.SetFullResponseCurveWithAction(0, Enumerable.Range(0, 11).Select(i => (ushort)(i * i * 65535 / 100)).ToArray(), true);
            Fence(pedal);
            Assert.Equal(new byte[] { 0, 1, 4, 9, 16, 25, 36, 49, 64, 81, 100 }, _device.Curve[0]);

            // The local value is zeroed first, so the read must restore all five values from the
            // device.
            pedal.analogSettings.AnalogPins[0].CalibrationMin = 0;
            analog.GetCalibrationsAndDeadzonesWithAction(0);
            Fence(pedal);
            var pin = pedal.analogSettings.AnalogPins[0];
            Assert.Equal((5000, 55000, 3, 4, true), (pin.CalibrationMin, pin.CalibrationMax, pin.DeadzoneMinPercent, pin.DeadzoneMaxPercent, pin.ResponseCurveActive));
        }

        [Fact]
        public void AnalogBuildersCheckPinsClampCurveValuesAndSendBigEndian()
        {
            // Pin 0 and pin -1 are refused with null, while pin 1 builds a package.
            Assert.Null(AnalogUtilPIC.CreateGetAnalogmodeDataPackage(0));
            Assert.Equal(new byte[] { 2, 0x31, 0x06, 1 }, AnalogUtilPIC.CreateGetAnalogmodeDataPackage(1));
            Assert.Null(AnalogUtilPIC.CreateGetCalibrationMaxDataPackage(-1));
            // 16-bit values are sent high byte first: 0x1234 becomes 0x12, 0x34.
            Assert.Equal(new byte[] { 2, 0x30, 0x03, 1, 0x12, 0x34 }, AnalogUtilPIC.CreateSetCalibrationMaxDataPackage(1, 0x1234));
            // Curve values are clamped to 0..100 at index 5, so 150 gives 100 and -5 gives 0.
            Assert.Equal(100, AnalogUtilPIC.CreateSetResponseCurveValueDataPackage(0, 3, 150)[5]);
            Assert.Equal(0, AnalogUtilPIC.CreateSetResponseCurveValueDataPackage(0, 3, -5)[5]);
            // 1000 goes out as 0x03, 0xE8, followed by the three other values as two bytes each
            // and the flag as 1.
            Assert.Equal(new byte[] { 2, 0x30, 0x0D, 2, 0x03, 0xE8, 0, 1, 0, 2, 0, 3, 1 },
                AnalogUtilPIC.CreateSetCalibrationsAndDeadzonesDataPackage(2, 1000, 1, 2, 3, true));
        }
    }
}
