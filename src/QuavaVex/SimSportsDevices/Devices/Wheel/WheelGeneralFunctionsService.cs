/*
 * Sends general requests to a wheel through a DeviceUsbCommunicator and stores the results on the
 * owning device. GetDeviceInfoAndStatus queues the firmware-version read before the serial read.
 * Each read checks status byte 0 against Success, and on failure it logs and returns without
 * touching the device. The CAN node read runs synchronously and publishes its parsed list by
 * replacing ReportedCanNodes.
 */
using System.Collections.Generic;
using System.Text;
using QuavaVex.Services;
using QuavaVex.Services.DAO;
using QuavaVex.Services.USBHandler;
using QuavaVex.Utils;
using Race_Hub_Scripts.SimSportsDevices.DataObjects;
using Race_Hub_Scripts.SimSportsDevices.DataObjects.Pedals;

namespace QuavaVex.SimSportsDevices.Devices.Wheel
{
    public class WheelGeneralFunctionsService : ICommunicationService
    {
        /// <summary>
        /// Wait time handed to every CanPidVidHolder built from the node list.
        /// </summary>
        private const int CanNodeMaxWaitTimeMs = 10000;

        private readonly DeviceUsbCommunicator deviceUsbCommunicator;
        private readonly SimSportsDevice device;

        public WheelGeneralFunctionsService(DeviceUsbCommunicator deviceUsbCommunicator, SimSportsDevice device)
        {
            this.deviceUsbCommunicator = deviceUsbCommunicator;
            this.device = device;
        }

        // Replaced as a whole, so readers on other threads always see a complete list.
        public List<CanPidVidHolder> ReportedCanNodes { get; private set; } = new List<CanPidVidHolder>();

        public void GetDeviceInfoAndStatus()
        {
            deviceUsbCommunicator.AddToQueue(GetFirmwareVersion);
            deviceUsbCommunicator.AddToQueue(GetProductSerial);
        }

        private void GetFirmwareVersion()
        {
            // Serializes to exactly two bytes: the collection, then the command.
            var data = StructUtil.Serialize(new USB_COMMAND_HEADER_TYPE
            {
                UsbCollection = (byte)DeviceCollection.General,
                UsbGroupCommand = (byte)PedalSubFunctions.Get_All_Device_Info
            });
            var reply = deviceUsbCommunicator.SendDataWithReturn(data);
            if (reply[0] != (byte)CommunicationResult.Success)
            {
                ErrorInformer.AddErrorWithTrace($"{device.GetDeviceName()} | GetFirmwareVersion - communication was not successful. Result is {(CommunicationResult)reply[0]}");
                return;
            }

            // The struct starts at byte 1, after the status byte. A shorter reply leaves the
            // remaining fields zero.
            device.ParseFirmwareVersionStruct(StructUtil.Deserialize<USB_FIRMWARE_VERSION_RESP>(reply, 1));
        }

        private void GetProductSerial()
        {
            var reply = deviceUsbCommunicator.SendDataWithReturn(GeneralFunctionsUtilPIC.GetProductSerial());
            if (reply[0] != (byte)CommunicationResult.Success)
            {
                ErrorInformer.AddErrorWithTrace($"{device.GetDeviceName()} | GetProductSerial - communication was not successful. Result is {(CommunicationResult)reply[0]}");
                return;
            }

            // The range end is exclusive, so this reads bytes 2 to 11 (ten characters). The reply
            // must be at least 12 bytes long.
            device.SetSerialNumber(Encoding.ASCII.GetString(reply[2..12]));
        }

        public void GetConnectedCanDevicesSynchronously()
        {
            var reply = deviceUsbCommunicator.SendDataWithReturn(CanUtilPIC.CreateGetCanDevicesDataPackage());
            if (reply[0] != (byte)CommunicationResult.Success)
            {
                // On failure the previous ReportedCanNodes stays in place.
                ErrorInformer.AddErrorMessage($"{device.GetDeviceName()} | Getting CAN devices failed. Result is {(CommunicationResult)reply[0]}");
                return;
            }

            // Reply: [3] node count, then per node VID hi, VID lo, PID hi, PID lo, node id.
            var nodes = new List<CanPidVidHolder>();
            // Stops at the reported count or when a full 5-byte entry no longer fits. With a count
            // of 2, entries sit at bytes 4 to 8 and 9 to 13; a 12-byte reply yields only the
            // first.
            for (int i = 0, offset = 4; i < reply[3] && offset + 4 < reply.Length; i++, offset += 5)
            {
                // Example: bytes 0x24, 0x33 form VID 0x2433.
                nodes.Add(new CanPidVidHolder(reply[offset] << 8 | reply[offset + 1], reply[offset + 2] << 8 | reply[offset + 3], CanNodeMaxWaitTimeMs, reply[offset + 4]));
            }

            ReportedCanNodes = nodes;
        }

        public bool RebootToBootloaderSynchronously()
        {
            // Returns whatever the send reports; no reply is read.
            return deviceUsbCommunicator.SendDataNoRead(GeneralFunctionsUtilPIC.RebootToBootloader());
        }
    }
}
