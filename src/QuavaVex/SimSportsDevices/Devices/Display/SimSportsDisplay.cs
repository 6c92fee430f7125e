/*
 * Drives a WinUSB touch display, from start-up queries through pairing with a wheel to shutdown.
 * Initialize runs on a background task and waits for the communicator's queue to empty between
 * batches of requests. A display that needs a wheel then waits up to five seconds for one to be
 * assigned, takes a registered wheel if none was assigned, and discards itself if neither works.
 * Touch updates arrive either as a parsed status or as raw coordinates, and a property-changed
 * event is raised only when the stored touch state changes. Shutdown halts communication, waits
 * for any image send to finish, then marks the display ready to dispose.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Numerics;
using System.Threading;
using System.Threading.Tasks;
using QuavaVex.Services;
using QuavaVex.Services.DAO;
using QuavaVex.Services.Display;
using QuavaVex.SimSportsDevices.DataObjects;
using QuavaVex.SimSportsDevices.Devices.Wheel;
using QuavaVex.SimSportsDevices.Manager;
using QuavaVex.SimSportsDevices.SharedResources;
using Microsoft.Win32.SafeHandles;
using MadWizard.WinUSBNet;
using Race_Hub_Scripts.SimSportsDevices.DataObjects;
using Race_Hub_Scripts.SimSportsDevices.DataObjects.Display;

namespace QuavaVex.SimSportsDevices.Devices.Display
{
    /// <summary>
    /// Base for WinUSB displays. Subclasses decide whether a wheel is required and give the display
    /// identifier.
    /// </summary>
    public abstract class SimSportsDisplay : SimSportsDevice, ISimSportsWinUsbDevice
    {
        private MadWizard.WinUSBNet.USBDevice usbDevice;
        public readonly SimSportsDisplayCommunicationService DisplayCommunicationService;

        public uint frameSkipCount;
        /// <summary>
        /// Created from DisplayResolution in the WinUSB constructor and exposed read-only through
        /// TouchInput. ParseStatusResponse and SetTouchInput change it.
        /// </summary>
        private DisplayTouchStatus _touchInput;

        /// <summary>
        /// When true, Initialize will not mark the display ready to transmit until a
        /// SteeringWheelWithDisplay is set.
        /// </summary>
        public abstract bool RequiresWheel { get; }
        
        public abstract SimSportsDisplayIdentifier GetDisplayIdentifier();

        /// <summary>
        /// Casts the inherited communicator. The cast throws InvalidCastException for another
        /// communicator type and gives null when none is set.
        /// </summary>
        public DeviceUsbCommunicatorWinUsb DeviceCommunicator =>
            (DeviceUsbCommunicatorWinUsb)deviceCommunicator;

        public SimSportsSteeringWheelWithDisplay SteeringWheelWithDisplay { get; private set; }

        public override Color DefaultSolidColor { get; }

        /// <summary>
        /// Set by Initialize once a needed wheel is found, or at once when no wheel is needed. It
        /// can also be changed through SetImageTransmitReadinessState.
        /// </summary>
        public bool ReadyToTransmitImages { get; private set; }
        /// <summary>
        /// Read in the WinUSB constructor to size the touch state, so an override changes the touch
        /// coordinate space from construction on.
        /// </summary>
        public virtual Vector2 DisplayResolution => new Vector2(800f, 480);
        public ushort Brightness { get; private set; }
        public bool BacklightState { get; private set; }
        protected string FirmwareString;

        public DisplayTouchStatus TouchInput
        {
            get => _touchInput;
        }

        public SimSportsDisplay(string USBPath, SafeFileHandle writeHandle, SafeFileHandle readHandle,
            uint bufferSize = 64, Dictionary<int, SafeFileHandle> gamepadCollectionHandles = null) : base(USBPath,
            writeHandle, readHandle, 1, gamepadCollectionHandles)
        {
        }

        /// <summary>
        /// Creates the WinUSB communicator first, because the display communication service is
        /// built on top of it.
        /// </summary>
        public SimSportsDisplay(USBDevice usbDevice, PidVidHolder pidVidHolder, string usbPath) : base(
            usbDevice, pidVidHolder, usbPath)
        {
            deviceCommunicator = new DeviceUsbCommunicatorWinUsb(usbDevice, this, usbPath);
            DisplayCommunicationService = new SimSportsDisplayCommunicationService(DeviceCommunicator, this);
            this.usbDevice = usbDevice;
            _touchInput = new DisplayTouchStatus(DisplayResolution);
        }

        /// <summary>
        /// Startup order matters. The serial number is fetched and awaited before Initialized is
        /// set, then frame skip, brightness and touch are queried and awaited before BacklightState
        /// is derived. Any exception is logged and the display is disposed without being moved to
        /// the connected list.
        /// </summary>
        public override void Initialize(bool setup = true)
        {
            Task.Run(() =>
            {
                try
                {
                    initializingCurrently = true;

                    DisplayCommunicationService.GetSerialNumberWithAction();
                    DeviceCommunicator.WaitForQueueToEmptyAndTasksToFinish();

                    LogInitializationStart();

                    Initialized = true;
                    initializingCurrently = false;

                    DisplayCommunicationService.GetFrameSkipCountWithAction();
                    DisplayCommunicationService.GetDisplayBrightnessWithAction();
                    DisplayCommunicationService.GetDisplayTouchInputWithAction();
                    DeviceCommunicator.WaitForQueueToEmptyAndTasksToFinish();
                    // Derived from the brightness stored after the queue emptied; for example, 0
                    // gives backlight off and 128 gives on.
                    BacklightState = Brightness > 0;

                    // When RequiresWheel is true and a wheel was already set before this point,
                    // neither branch runs and ReadyToTransmitImages keeps its current value.
                    if (RequiresWheel && SteeringWheelWithDisplay == null)
                    {
                        ErrorInformer.AddMessage(this.GetDeviceName() + " Is waiting for wheel | Serial Number " +
                                                 SerialNumber);

                        var waitTimeStart = DateTime.Now;

                        // Polls about every 100 ms for at most 5 seconds (about 50 rounds),
                        // requesting the serial number each time while waiting for
                        // SetSteeringWheel to be called from elsewhere.
                        while (SteeringWheelWithDisplay == null &&
                               (DateTime.Now - waitTimeStart).TotalSeconds < 5)
                        {
                            DisplayCommunicationService.GetSerialNumberWithAction();
                            Thread.Sleep(100);
                        }

                        // Falls back to the first registered wheel with a display when none was
                        // set during the wait. With several such wheels, the choice depends on
                        // manager order.
                        var wheel = GlobalDeviceManager
                            .GetAllDevicesOfType
                                <SimSportsSteeringWheelWithDisplay>()
                            .FirstOrDefault();

                        if (wheel != null && SteeringWheelWithDisplay == null)
                        {
                            SetSteeringWheel(wheel);
                        }

                        if (SteeringWheelWithDisplay == null)
                        {
                            // With no wheel found, the instance is discarded and the return skips
                            // the move to the connected list.
                            DiscardDeviceInstance();
                            return;
                        }

                        ReadyToTransmitImages = true;
                    }
                    else if (!RequiresWheel)
                    {
                        ReadyToTransmitImages = true;
                    }


                    ErrorInformer.AddMessage("Done Initializing " + this.GetDeviceName());
                    
                    GlobalDeviceManager.MoveFromInitializingToConnected(this);
                }
                catch (Exception e)
                {
                    ErrorInformer.AddException(e);

                    Dispose();
                }
            });
        }

        /// <summary>
        /// Raises the touch event only when SetDataFromTouchStatus reports true, so repeated
        /// identical statuses produce no events.
        /// </summary>
        public void ParseStatusResponse(USB_DISPLAY_STATUS_TYPE status)
        {
            if (_touchInput.SetDataFromTouchStatus(status.TouchStatus))
            {
                OnPropertyChangedEvent(new DevicePropertyEventArgs(DevicePropertyEventType.TouchInput, -1,
                    this._touchInput));
            }
        }

        /// <summary>
        /// Same rule as ParseStatusResponse, but it uses raw coordinates instead of a parsed
        /// status.
        /// </summary>
        public void SetTouchInput(ushort x, ushort y)
        {
            if (_touchInput.SetTouchCoordinates(x, y))
            {
                OnPropertyChangedEvent(new DevicePropertyEventArgs(DevicePropertyEventType.TouchInput, -1,
                    this._touchInput));
            }
        }

        public override void CheckFirmwareVersionState()
        {
            if (RequiresWheel)
            {
                return;
            }
        }

        public override string GetFirmwareString()
        {
            return FirmwareString; 
        }

        public override void EnterBootloaderMode()
        {
            base.EnterBootloaderMode();
        }

        /// <summary>
        /// Copies the wheel's firmware and bootloader versions into this display, so both report
        /// the wheel's values; the argument must not be null.
        /// </summary>
        public void SetSteeringWheel(SimSportsSteeringWheelWithDisplay steeringWheelWithDisplay)
        {
            SteeringWheelWithDisplay = steeringWheelWithDisplay;
            FirmwareVersion = steeringWheelWithDisplay.FirmwareVersion;
            BootloaderVersion = steeringWheelWithDisplay.BootloaderVersion;
        }

        public void SetImageTransmitReadinessState(bool state)
        {
            ReadyToTransmitImages = state;
        }

        public void SetBrightness(ushort value)
        {
            Brightness = value;
        }

        public void SetBacklightState(bool state)
        {
            BacklightState = state;
        }

        /// <summary>
        /// Sets the halt flag first so that no new image send starts, then spins in 1 ms sleeps
        /// until the current send ends before setting ReadyToDispose. The caller returns at once.
        /// </summary>
        public override void PrepareForDispose()
        {
            Task.Run(() =>
            {
                DisplayCommunicationService.HaltCommunication = true;
                while (DisplayCommunicationService.IsSendingImage)
                {
                    Thread.Sleep(1);
                }

                ReadyToDispose = true;
            });
        }

        /// <summary>
        /// USB and communication-service resources are released only on the first managed dispose;
        /// base.Dispose is called in every case.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    disposeRunning = true;
                    connected = false;
                    usbDevice?.Dispose();
                    DisplayCommunicationService?.Dispose();
                }
            }

            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// Display inside a steering wheel. It requires a wheel, and its firmware identifiers are the
    /// same list as the bootloader class for the wheel with a display.
    /// </summary>
    public class SimSportsDisplayInWheel : SimSportsDisplay
    {
        private static string Name => "Wheel Display";
        private static string UiName => "Wheel Display";

        private static SimDeviceType SimDeviceType => DeviceIdentifier.DeviceType;

        private static SimDeviceClass SimDeviceClass => DeviceIdentifier.DeviceClass;

        private static SimSportsDisplayIdentifier DeviceIdentifier { get; } =
            new SimSportsDisplayIdentifier(SimDeviceType.Display, SimDeviceClass.Invicta,
                SimDeviceManufacturer.Calvelin);

        private static List<Enum> FirmwareIdentifiers { get; } = new List<Enum>
        {
            SimDeviceType.SteeringWheel,
            SimDeviceType.Display,
            SimDeviceClass.Invicta
        };

        /// <summary>
        /// Builds a new array on each access. DeviceGuid is a static readonly field, so it is
        /// already set during type initialization before any access to this getter can run.
        /// </summary>
        public static HidPidVidHolder[] PidVidHolders
        {
            get
            {
                return new[]
                {
                    new HidPidVidHolder(9267, 62464, 1000, DeviceGuid),
                    new HidPidVidHolder(9267, 62466, 1000, DeviceGuid)
                };
            }
        }

        private static readonly Guid DeviceGuid = new Guid("4a98fe50-36ce-47f7-8428-84c54c72425f");

        public override bool RequiresWheel => true;
        
        public SimSportsDisplayInWheel(string USBPath, SafeFileHandle writeHandle, SafeFileHandle readHandle, uint bufferSize = 64,
            Dictionary<int, SafeFileHandle> gamepadCollectionHandles = null) : base(USBPath, writeHandle, readHandle, bufferSize,
            gamepadCollectionHandles)
        {
        }

        public SimSportsDisplayInWheel(
            USBDevice usbDevice, PidVidHolder pidVidHolder, string usbPath) : base(
            usbDevice,pidVidHolder, usbPath)
        {
        }

        public override SimDeviceType GetSupportedDeviceType()
        {
            return SimDeviceType;
        }

        /// <summary>
        /// Returns false when Leds is null or empty.
        /// </summary>
        public override bool HasLeds()
        {
            if (Leds == null)
            {
                return false;
            }

            return Leds.Count > 0;
        }

        public override string GetDeviceName()
        {
            return Name;
        }
        
        public override string GetDeviceUiName()
        {
            return UiName;
        }

        public override SimSportsDeviceIdentifier GetDeviceIdentifier()
        {
            return DeviceIdentifier;
        }

        public override List<Enum> GetFirmwareIdentifiers()
        {
            return FirmwareIdentifiers;
        }

        public override SimSportsDisplayIdentifier GetDisplayIdentifier()
        {
            return DeviceIdentifier;
        }
    }
}
