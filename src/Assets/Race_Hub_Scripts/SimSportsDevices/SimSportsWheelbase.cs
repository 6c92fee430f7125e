/*
 * The USB HID wheelbase device, reporting its type as Wheelbase and having no LEDs. The
 * constructor wires a HID v2 communicator into the wheel functions service. After initialization
 * it moves itself into the connected set and asks for its CAN devices. When discarded, it also
 * discards every CAN device and its CAN bootloader. Its firmware check runs only when the version
 * is version-based.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Assets.Race_Hub_Scripts.SimSportsDevices.DataObjects.DeviceLeds;
using Assets.Race_Hub_Scripts.SimSportsDevices.DataObjects.FirmwareVersions;
using Microsoft.Win32.SafeHandles;
using QuavaVex.Services.DAO;
using QuavaVex.Services.USBHandler;
using QuavaVex.SimSportsDevices;
using QuavaVex.SimSportsDevices.Devices;
using QuavaVex.SimSportsDevices.Devices.BootloaderDevices;
using QuavaVex.SimSportsDevices.Devices.Wheel;
using QuavaVex.SimSportsDevices.Manager;
using Race_Hub_Scripts.SimSportsDevices.DataObjects;

namespace Assets.Race_Hub_Scripts.SimSportsDevices
{
    public class SimSportsWheelbase : SimSportsDevice
    {
        private const string Name = "Wheelbase";

        /// <summary>
        /// A single shared identifier returned for every wheelbase instance.
        /// </summary>
        private static readonly SimSportsDeviceIdentifier DeviceIdentifier =
            new SimSportsDeviceIdentifier(SimDeviceType.Wheelbase, SimDeviceClass.Invicta, SimDeviceManufacturer.Calvelin);

        /// <summary>
        /// One shared list returned by GetFirmwareIdentifiers, so every caller sees the same
        /// instance and must not change it.
        /// </summary>
        private static readonly List<Enum> FirmwareIdentifiers = new List<Enum> { SimDeviceType.Wheelbase };

        /// <summary>
        /// Builds a new array on every read.
        /// </summary>
        public static PidVidHolder[] PidVidHolders => new[] { new PidVidHolder(0x2433, 0xF300, 1000) };

        public SimSportsWheelbase(string usbPath, SafeFileHandle writeHandle, SafeFileHandle readHandle, uint hidReportId = 1, Dictionary<int, SafeFileHandle> gamepadCollectionHandles = null)
            : base(usbPath, writeHandle, readHandle, hidReportId, gamepadCollectionHandles)
        {
            // The communicator is created first because the service is built on top of it.
            deviceCommunicator = new DeviceUsbCommunicatorHidV2(usbPath, this, writeHandle, readHandle);
            CommunicationService = new WheelGeneralFunctionsService(deviceCommunicator, this);
            // The same service is also stored in communicationService, so both fields refer to one
            // object.
            communicationService = CommunicationService;
            // The LED list stays empty, which matches HasLeds returning false.
            Leds = new List<SimDeviceLed>();
        }

        public WheelGeneralFunctionsService CommunicationService { get; }

        public SimSportsBootloaderDevice ConnectedCanBootloaderDevice { get; set; }

        // Lock the list itself while changing or reading it.
        public List<SimSportsDevice> ConnectedCanDevices { get; } = new List<SimSportsDevice>();

        public override Color DefaultSolidColor => Color.White;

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
            // Returns null until a firmware version has been set.
            return FirmwareVersion?.PresentableString;
        }

        public override SimDeviceType GetSupportedDeviceType()
        {
            return SimDeviceType.Wheelbase;
        }

        public override bool HasLeds()
        {
            return false;
        }

        public override void CheckFirmwareVersionState()
        {
            (FirmwareVersion as VersionBasedFirmwareVersion)?.CheckVersusOnline(GetFirmwareIdentifiers());
        }

        protected override void PostInitialize()
        {
            // The device is marked initialized and moved to connected before the CAN queries run.
            Initialized = true;
            initializingCurrently = false;
            GlobalDeviceManager.MoveFromInitializingToConnected(this);
            CommunicationService.GetConnectedCanDevicesSynchronously();
            USBDeviceService.DetectConnectedCanDevices();
        }

        // Its CAN devices and CAN bootloader go with it (unplugged, rebooted or failed): nothing reaches them any more.
        public override bool DiscardDeviceInstance()
        {
            // The base discard runs first, and its result is returned whatever happens to the CAN
            // devices.
            var discarded = base.DiscardDeviceInstance();
            List<SimSportsDevice> canDevices;
            // The list is copied and cleared under its lock, then each device is discarded outside
            // the lock; a device added after the clear is not discarded here.
            lock (ConnectedCanDevices)
            {
                canDevices = new List<SimSportsDevice>(ConnectedCanDevices);
                ConnectedCanDevices.Clear();
            }

            foreach (var canDevice in canDevices)
            {
                canDevice.DiscardDeviceInstance();
            }

            // The bootloader is dropped only after the CAN devices are discarded.
            USBDeviceService.DropCanBootloaderDevice(this);
            return discarded;
        }

        public override void EnterBootloaderMode()
        {
            // The reboot command is sent before the base bootloader handling runs.
            CommunicationService.RebootToBootloaderSynchronously();
            base.EnterBootloaderMode();
        }
    }
}
