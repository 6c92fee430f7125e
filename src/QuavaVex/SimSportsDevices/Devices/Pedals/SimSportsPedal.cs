/*
 * Models a HID pedal set. One DeviceUsbCommunicatorHidV2 is shared by the analog,
 * general-functions and LED services, and the analog service also works on a three-pin
 * AnalogSettings. PreInitialize requests the mechanical layout, overrides, hardware id and game
 * profile. PostInitialize turns features on only for version-based firmware, then requests
 * positions, calibration mode, peripheral state and each pin's calibration. It waits for the
 * communicator to drain before moving the pedal into GlobalDeviceManager's connected list. Analog
 * replies become three PedalInputHolder entries, which are published as one new array.
 * SetActualMechLayout merges loaded overrides into MechLayout and sizes the LED list from the
 * result.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Assets.Race_Hub_Scripts.Services.Analog;
using Assets.Race_Hub_Scripts.SimSportsDevices.DataObjects;
using Assets.Race_Hub_Scripts.SimSportsDevices.DataObjects.DeviceLeds;
using Assets.Race_Hub_Scripts.SimSportsDevices.DataObjects.FirmwareVersions;
using Microsoft.Win32.SafeHandles;
using QuavaVex.Services.DAO;
using QuavaVex.SimSportsDevices.DataObjects;
using QuavaVex.SimSportsDevices.Manager;
using QuavaVex.Utils;
using Race_Hub_Scripts.SimSportsDevices.DataObjects;
using Race_Hub_Scripts.SimSportsDevices.DataObjects.Pedals;

namespace QuavaVex.SimSportsDevices.Devices.Pedals
{
    public class SimSportsPedal : SimSportsDevice
    {
        private const string Name = "Pedals";
        /// <summary>
        /// Returned for every pin by GetCalibrationPadding.
        /// </summary>
        private const int CalibrationPadding = 655;

        private static readonly SimSportsDeviceIdentifier DeviceIdentifier =
            new SimSportsDeviceIdentifier(SimDeviceType.Pedal, SimDeviceClass.Invicta, SimDeviceManufacturer.Calvelin);

        private static readonly List<Enum> FirmwareIdentifiers = new List<Enum> { SimDeviceType.Pedal };

        /// <summary>
        /// Builds a new array on each read, so no caller can change a shared instance.
        /// </summary>
        public static PidVidHolder[] PidVidHolders => new[] { new PidVidHolder(0x2433, 0xF100, 1000) };

        private bool clutchConnected;

        public PedalAnalogService analogService;
        public AnalogSettings analogSettings;
        public Guid currentProfileGuid;
        public List<byte> flashContents;
        public bool AbsActive;

        /// <summary>
        /// analogSettings must exist before PedalAnalogService is built, because the service
        /// receives it. Every feature starts out unsupported, and Leds stays empty until
        /// SetActualMechLayout runs.
        /// </summary>
        public SimSportsPedal(string usbPath, SafeFileHandle writeHandle, SafeFileHandle readHandle, uint hidReportId = 1, Dictionary<int, SafeFileHandle> gamepadCollectionHandles = null)
            : base(usbPath, writeHandle, readHandle, hidReportId, gamepadCollectionHandles)
        {
            var hid = new DeviceUsbCommunicatorHidV2(usbPath, this, writeHandle, readHandle);
            deviceCommunicator = hid;
            analogSettings = new AnalogSettings(3);
            analogService = new PedalAnalogService(hid, analogSettings, this);
            PedalGeneralFunctionsService = new PedalGeneralFunctionsService(hid, this);
            communicationService = PedalGeneralFunctionsService;
            LEDService = new LEDService(hid, this);
            MechOverridesContainer = new PedalMechOverridesContainer();
            SupportedFeatures = Enum.GetValues<PedalFeatureType>().ToDictionary(feature => feature, _ => false);
            Leds = new List<SimDeviceLed>();
        }

        public AnalogSettings AnalogSettings => analogSettings;
        public PedalGeneralFunctionsService PedalGeneralFunctionsService { get; }
        public LEDService LEDService { get; }
        public Dictionary<PedalFeatureType, bool> SupportedFeatures { get; }
        public PedalCalibrationModeType CalibrationMode { get; private set; }
        public bool CalibrationInProgress { get; private set; }
        public PedalMechOverridesContainer MechOverridesContainer { get; }
        public PedalMechLayoutContainer MechLayout { get; set; }
        public PedalMechLayoutContainer ActualMechLayout { get; private set; }
        public PedalInputHolder[] LatestInputHolders { get; private set; }

        public bool ClutchConnected
        {
            get => clutchConnected;
            set
            {
                clutchConnected = value;
                // Raised on every assignment, even when the value is unchanged, with the clutch
                // pin index 2.
                OnPropertyChangedEvent(new DevicePropertyEventArgs(DevicePropertyEventType.ClutchConnection, (int)PedalPin.Clutch, value));
            }
        }

        public override Color DefaultSolidColor => Color.White;

        // Legacy reply: per pin raw, calibrated and gamepad as big-endian uint16 from [2].
        public void SetAnalogInputs(byte[] reply)
        {
            var holders = new PedalInputHolder[3];
            for (int pin = 0; pin < holders.Length; pin++)
            {
                // Pin 0 reads bytes 2 to 7, pin 1 reads 8 to 13 and pin 2 reads 14 to 19, so the
                // reply needs at least 20 bytes.
                int offset = 2 + pin * 6;
                // Shift binds tighter than OR: bytes 0x12, 0x34 give 0x1234 = 4660.
                int raw = reply[offset] << 8 | reply[offset + 1];
                int calibrated = reply[offset + 2] << 8 | reply[offset + 3];
                int gamepad = reply[offset + 4] << 8 | reply[offset + 5];
                // The legacy reply has no filtered, deadzone or curve stages, so each copies its
                // neighbouring stage. sensorMin and sensorMax keep their defaults.
                holders[pin] = new PedalInputHolder
                {
                    raw = raw,
                    filtered = raw,
                    calibrated = calibrated,
                    deadzone = calibrated,
                    gamepad = gamepad,
                    responseCurve = gamepad
                };
            }

            // The array is assigned only after it is filled, so a reader gets either the previous
            // set or the complete new one.
            LatestInputHolders = holders;
        }

        /// <summary>
        /// Reads exactly three entries: extra entries are ignored, and fewer than three throw.
        /// </summary>
        public void SetAnalogInputs(PedalAnalogValues[] values)
        {
            var holders = new PedalInputHolder[3];
            for (int pin = 0; pin < holders.Length; pin++)
            {
                var value = values[pin];
                holders[pin] = new PedalInputHolder
                {
                    raw = value.raw,
                    filtered = value.filtered,
                    calibrated = value.calibrated,
                    deadzone = value.deadzone,
                    responseCurve = value.responseCurve,
                    gamepad = value.gamepad,
                    sensorMin = value.sensorMin,
                    sensorMax = value.sensorMax
                };
            }

            LatestInputHolders = holders;
        }

        public void SetCalibrationType(PedalCalibrationModeType mode)
        {
            CalibrationMode = mode;
        }

        public void SetCalibrationInProgress(bool inProgress)
        {
            CalibrationInProgress = inProgress;
        }

        public void SetActualMechLayout()
        {
            // MechLayout must be set first. Without loaded overrides, the same instance is used,
            // and if it is null, HasLeds is false and Leds ends up empty.
            ActualMechLayout = MechOverridesContainer.overridesLoaded ? MechOverridesContainer.ApplyTo(MechLayout) : MechLayout;

            var leds = new List<SimDeviceLed>();
            // HasLeds reads ActualMechLayout, so the assignment above must come first.
            if (HasLeds())
            {
                for (int i = 0; i < ActualMechLayout.LedCount; i++)
                {
                    leds.Add(new SimDeviceLed());
                }
            }

            Leds = leds;
        }

        public bool UsesBar()
        {
            // Gives false while ActualMechLayout is null.
            return ActualMechLayout?.BrakeVariant == PedalBrakeVariant.BrakeVariantLoadCell;
        }

        /// <summary>
        /// The pin argument is ignored, and every pin gets the same padding.
        /// </summary>
        public int GetCalibrationPadding(PedalPin pin)
        {
            return CalibrationPadding;
        }

        public override string GetDeviceName()
        {
            return Name;
        }

        public override string GetDeviceUiName()
        {
            return Name;
        }

        public override SimSportsDeviceIdentifier GetDeviceIdentifier()
        {
            return DeviceIdentifier;
        }

        public override List<Enum> GetFirmwareIdentifiers()
        {
            return FirmwareIdentifiers;
        }

        public override string GetFirmwareString()
        {
            return FirmwareVersion?.PresentableString;
        }

        public override SimDeviceType GetSupportedDeviceType()
        {
            return SimDeviceType.Pedal;
        }

        public override bool HasLeds()
        {
            // False before SetActualMechLayout has run.
            return ActualMechLayout != null && ActualMechLayout.LedLayout != PedalLedLayoutType.LedLayoutNone;
        }

        /// <summary>
        /// Only version-based firmware is checked online; any other kind, or null, does nothing.
        /// </summary>
        public override void CheckFirmwareVersionState()
        {
            (FirmwareVersion as VersionBasedFirmwareVersion)?.CheckVersusOnline(GetFirmwareIdentifiers());
        }

        protected override void PreInitialize()
        {
            PedalGeneralFunctionsService.GetMechLayoutWithAction();
            PedalGeneralFunctionsService.GetMechOverridesWithAction();
            PedalGeneralFunctionsService.GetHardwareIdWithAction();
            PedalGeneralFunctionsService.GetGameProfileIDWithAction();
        }

        protected override void PostInitialize()
        {
            var versionBased = FirmwareVersion is VersionBasedFirmwareVersion;
            // Iterates over a copy of the keys so the loop doesn't enumerate the dictionary it
            // writes to. Every feature gets the same flag.
            foreach (var feature in SupportedFeatures.Keys.ToList())
            {
                SupportedFeatures[feature] = versionBased;
            }

            analogService.GetPedalPositionsWithAction();
            analogService.GetPedalCalibrationModeWithAction();
            analogService.GetPeripheralConnectionState();
            // Requests calibration for Throttle, Brake and Clutch in that order.
            foreach (var pin in Enum.GetValues<PedalPin>())
            {
                analogService.GetCalibrationsAndDeadzonesWithAction((int)pin);
            }

            // Initialized is set and the pedal is moved only after the communicator queue is empty
            // and its tasks are done.
            deviceCommunicator.WaitForQueueToEmptyAndTasksToFinish();
            Initialized = true;
            initializingCurrently = false;
            // Does nothing if the pedal has already left the initializing list.
            GlobalDeviceManager.MoveFromInitializingToConnected(this);
        }

        public override void EnterBootloaderMode()
        {
            // Sends the reboot without waiting for a reply, then the base handling runs.
            deviceCommunicator.SendDataNoRead(GeneralFunctionsUtilPIC.RebootToBootloader());
            base.EnterBootloaderMode();
        }
    }
}
