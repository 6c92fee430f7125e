/*
 * Queues one-byte query commands to a display through its WinUSB communicator and applies each
 * successful reply to the display object. Every request goes through RequestWithAction, which
 * enqueues a send-and-wait on the communicator's queue and expects a reply whose id equals the
 * command byte. It logs any failure and runs the reply handler only on success. Handlers read the
 * payload from offset 2. Dispose only sets the halt flag.
 */
using System;
using System.Buffers.Binary;
using System.Linq;
using System.Text;
using QuavaVex.Services.DAO;
using QuavaVex.Services.USBHandler;
using QuavaVex.SimSportsDevices.Devices.Display;
using QuavaVex.SimSportsDevices.Devices.Wheel;
using QuavaVex.SimSportsDevices.Manager;
using QuavaVex.SimSportsDevices.SharedResources;
using QuavaVex.Utils;

namespace QuavaVex.Services.Display
{
    public class SimSportsDisplayCommunicationService : IDisposable
    {
        private const byte GetSerialNumberCommand = 0x01;
        private const byte GetFrameSkipCountCommand = 0x02;
        private const byte GetBrightnessCommand = 0x03;
        private const byte GetTouchStatusCommand = 0x04;

        private readonly DeviceUsbCommunicatorWinUsb communicator;
        private readonly SimSportsDisplay display;

        public bool HaltCommunication { get; set; }

        public bool IsSendingImage { get; }

        public SimSportsDisplayCommunicationService(DeviceUsbCommunicatorWinUsb communicator, SimSportsDisplay display)
        {
            this.communicator = communicator;
            this.display = display;
        }

        /// <summary>
        /// The halt flag is checked when the request is queued, so a request already in the queue
        /// still runs.
        /// </summary>
        private void RequestWithAction(byte command, Action<byte[]> onReply)
        {
            if (HaltCommunication)
                return;

            communicator.AddToQueue(() =>
            {
                // Byte 0 of the reply holds the CommunicationResult code. The default of 5 retries
                // applies.
                var reply = communicator.SendDataWithReturn(new[] { command }, (uint)command);
                if (reply[0] != (byte)CommunicationResult.Success)
                {
                    ErrorInformer.AddErrorMessage($"{display.GetDeviceName()} | display command 0x{command:X2} failed: {(CommunicationResult)reply[0]}");
                    return;
                }

                onReply(reply);
            });
        }

        public void GetSerialNumberWithAction()
        {
            RequestWithAction(GetSerialNumberCommand, reply =>
            {
                // Ten ASCII bytes from offset 2 form the serial. Nothing more happens when
                // SetSerialNumber returns false or a wheel is already linked.
                if (!display.SetSerialNumber(Encoding.ASCII.GetString(reply, 2, 10)) || display.SteeringWheelWithDisplay != null)
                    return;

                // The first listed display wheel with an equal serial is linked, and only then is
                // the display marked ready to transmit images.
                var wheel = GlobalDeviceManager.GetAllDevicesOfType<SimSportsSteeringWheelWithDisplay>()
                    .FirstOrDefault(x => x.SerialNumber == display.SerialNumber);
                if (wheel == null)
                    return;

                display.SetSteeringWheel(wheel);
                display.SetImageTransmitReadinessState(true);
            });
        }

        public void GetFrameSkipCountWithAction()
        {
            // Reads four bytes from offset 2 as little-endian, so bytes 10 00 00 00 give 16.
            RequestWithAction(GetFrameSkipCountCommand, reply => display.frameSkipCount = BinaryPrimitives.ReadUInt32LittleEndian(reply.AsSpan(2)));
        }

        public void GetDisplayBrightnessWithAction()
        {
            RequestWithAction(GetBrightnessCommand, reply => display.SetBrightness(BinaryPrimitives.ReadUInt16LittleEndian(reply.AsSpan(2))));
        }

        public void GetDisplayTouchInputWithAction()
        {
            RequestWithAction(GetTouchStatusCommand, reply => display.ParseStatusResponse(StructUtil.Deserialize<USB_DISPLAY_STATUS_TYPE>(reply, 2)));
        }

        public void Dispose()
        {
            HaltCommunication = true;
        }
    }
}
