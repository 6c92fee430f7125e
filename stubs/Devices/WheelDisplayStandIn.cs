// Stands in for the steering wheel's display (WinUSB 0x2433:0xF400): serial, frame skip, brightness and touch sensor.
using System;
using System.Buffers.Binary;
using System.Text;

namespace Stubs.Devices
{
    public class WheelDisplayStandIn : WinUsbStandInDevice
    {
        // The interface GUID the project enumerates displays by (SimSportsDisplayInWheel).
        private static readonly Guid DisplayInterfaceGuid = new Guid("4a98fe50-36ce-47f7-8428-84c54c72425f");

        private const int PacketSize = 64;

        private readonly object _touchLock = new object();
        private bool _touched;
        private ushort _x;
        private ushort _y;

        public WheelDisplayStandIn(string path = "usb#vid_2433&pid_f400#display")
            : base(path, 0x2433, 0xF400, DisplayInterfaceGuid, "Calvelin SimSports", "Invicta Wheel Display", "Invicta Wheel Display")
        {
            Bootloader = new DfuBootloaderStandIn(path + "#dfu", 0x2433, 0xB400, "Calvelin SimSports", "Invicta Wheel Display - DFU", () => this);
        }

        // Same serial as the steering wheel it is built into.
        public string Serial { get; set; } = "SW00000001";
        public uint FrameSkipCount { get; set; } = 1;
        public ushort Brightness { get; set; } = 800;

        // The display in DFU mode; plugged in instead of the display, it brings the display back on manifest.
        public DfuBootloaderStandIn Bootloader { get; }

        public void Touch(bool touched, ushort x, ushort y)
        {
            lock (_touchLock)
            {
                _touched = touched;
                _x = x;
                _y = y;
            }
        }

        protected override byte[] HandlePacket(byte[] packet)
        {
            var reply = new byte[PacketSize];
            reply[0] = packet[0];
            switch (packet[0])
            {
                case 0x01:
                    Encoding.ASCII.GetBytes(Serial).CopyTo(reply, 1);
                    break;
                case 0x02:
                    BinaryPrimitives.WriteUInt32LittleEndian(reply.AsSpan(1), FrameSkipCount);
                    break;
                case 0x03:
                    BinaryPrimitives.WriteUInt16LittleEndian(reply.AsSpan(1), Brightness);
                    break;
                case 0x04:
                    lock (_touchLock)
                    {
                        reply[1] = (byte)(_touched ? 1 : 0);
                        BinaryPrimitives.WriteUInt16LittleEndian(reply.AsSpan(2), _x);
                        BinaryPrimitives.WriteUInt16LittleEndian(reply.AsSpan(4), _y);
                    }

                    break;
            }

            return reply;
        }
    }
}
