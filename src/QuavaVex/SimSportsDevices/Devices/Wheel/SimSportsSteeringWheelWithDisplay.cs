/*
 * Models a steering wheel reached through a CAN host. Its communicator is a
 * DeviceUsbCommunicatorHiCan built from the node's CanPidVidHolder and the host's communicator,
 * and a WheelGeneralFunctionsService on top of it serves as the communication service. The wheel
 * reports no LEDs, so its LED list stays empty. PostInitialize makes no requests of its own: it
 * marks the wheel initialized and moves it into GlobalDeviceManager's connected list. Bootloader
 * entry sends the reboot command through the service and then runs the base handling.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Assets.Race_Hub_Scripts.SimSportsDevices.DataObjects.DeviceLeds;
using Assets.Race_Hub_Scripts.SimSportsDevices.DataObjects.FirmwareVersions;
using QuavaVex.Services.DAO;
using QuavaVex.SimSportsDevices.Manager;
using Race_Hub_Scripts.SimSportsDevices.DataObjects;

namespace QuavaVex.SimSportsDevices.Devices.Wheel
{
    public class SimSportsSteeringWheelWithDisplay : SimSportsDevice
    {
        private const string Name = "Steering Wheel";

        private static readonly SimSportsDeviceIdentifier DeviceIdentifier =
            new SimSportsDeviceIdentifier(SimDeviceType.SteeringWheel, SimDeviceClass.Invicta, SimDeviceManufacturer.Calvelin);

        private static readonly List<Enum> FirmwareIdentifiers = new List<Enum> { SimDeviceType.SteeringWheel };

        private readonly WheelGeneralFunctionsService generalFunctionsService;

        public SimSportsSteeringWheelWithDisplay(string usbPath, CanPidVidHolder canPidVidHolder, DeviceUsbCommunicator canHostCommunicator)
            : base(usbPath, canPidVidHolder)
        {
            deviceCommunicator = new DeviceUsbCommunicatorHiCan(usbPath, this, canPidVidHolder, canHostCommunicator);
            // deviceCommunicator must be assigned first, because the service is given it here.
            generalFunctionsService = new WheelGeneralFunctionsService(deviceCommunicator, this);
            communicationService = generalFunctionsService;
            Leds = new List<SimDeviceLed>();
        }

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
            return FirmwareVersion?.PresentableString;
        }

        public override SimDeviceType GetSupportedDeviceType()
        {
            return SimDeviceType.SteeringWheel;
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
            // The flags are set before the move, so handlers told the wheel was added see it
            // initialized.
            Initialized = true;
            initializingCurrently = false;
            GlobalDeviceManager.MoveFromInitializingToConnected(this);
        }

        public override void EnterBootloaderMode()
        {
            // The base handling runs whether or not the send reported success.
            generalFunctionsService.RebootToBootloaderSynchronously();
            base.EnterBootloaderMode();
        }
    }
}
