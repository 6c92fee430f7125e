// Stands in for the steering wheel (CAN node 0x2433:0xF200) and its CAN bootloader (0x2433:0xB200) on a wheelbase.
using System;
using System.Buffers.Binary;
using System.Text;

namespace Stubs.Devices
{
    public class SteeringWheelNodeStandIn : CanNodeStandIn
    {
        public SteeringWheelNodeStandIn(byte nodeId = 1) : base(0x2433, 0xF200, nodeId)
        {
        }

        public byte FirmwareMajor { get; set; } = 1;
        public byte FirmwareMinor { get; set; } = 2;
        public ushort FirmwareBuild { get; set; }
        public byte BootloaderMajor { get; set; } = 1;
        public byte BootloaderMinor { get; set; }
        public string Serial { get; set; } = "SW00000001";
        public SteeringWheelBootloaderNodeStandIn Bootloader { get; private set; }

        protected internal override byte[] HandleRequest(WheelbaseStandIn wheelbase, byte[] request)
        {
            byte[] reply = Echo(request);
            switch (request[1])
            {
                case 0x01:
                    reply[2] = FirmwareMajor;
                    reply[3] = FirmwareMinor;
                    BinaryPrimitives.WriteUInt16LittleEndian(reply.AsSpan(4), FirmwareBuild);
                    reply[6] = BootloaderMajor;
                    reply[7] = BootloaderMinor;
                    break;
                case 0x08:
                    Encoding.ASCII.GetBytes(Serial).CopyTo(reply, 1);
                    break;
                case 0x0B:
                    Bootloader = new SteeringWheelBootloaderNodeStandIn(this);
                    wheelbase.ReplaceNode(this, Bootloader);
                    break;
            }

            return reply;
        }
    }

    public class SteeringWheelBootloaderNodeStandIn : CanNodeStandIn
    {
        private const int MaxChunk = 48;

        private readonly SteeringWheelNodeStandIn _application;
        private byte[] _download;

        public SteeringWheelBootloaderNodeStandIn(SteeringWheelNodeStandIn application) : base(0x2433, 0xB200, application.NodeId)
        {
            _application = application;
        }

        public byte[] Image { get; private set; }

        protected internal override byte[] HandleRequest(WheelbaseStandIn wheelbase, byte[] request)
        {
            switch (request[1])
            {
                case 0x70:
                    _download = new byte[BinaryPrimitives.ReadUInt32LittleEndian(request.AsSpan(2))];
                    break;
                case 0x71:
                    uint offset = BinaryPrimitives.ReadUInt32LittleEndian(request.AsSpan(2));
                    int length = request[6];
                    if (_download == null || length > MaxChunk || offset + length > _download.Length)
                    {
                        return null;
                    }

                    Array.Copy(request, 7, _download, offset, length);
                    break;
                case 0x72:
                    if (_download == null)
                    {
                        return null;
                    }

                    Image = _download;
                    wheelbase.ReplaceNode(this, _application);
                    break;
            }

            return Echo(request);
        }
    }
}
