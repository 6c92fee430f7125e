/*
 * Builds byte packets for the CAN host. Every packet starts with report id 0x02 and a command
 * byte. Multi-byte sizes and offsets are written little-endian.
 */
using System.Linq;

namespace QuavaVex.Utils
{
    public static class CanUtilPIC
    {
        private const byte ReportId = 0x02;
        private const byte GetCanDevicesCommand = 0x60;
        private const byte CanRelayCommand = 0x61;
        private const byte FirmwareStartCommand = 0x70;
        private const byte FirmwareDataCommand = 0x71;
        private const byte FirmwareEndCommand = 0x72;

        public static byte[] CreateGetCanDevicesDataPackage()
        {
            return new byte[] { ReportId, GetCanDevicesCommand };
        }

        // The node request's own report id is dropped; the relay carries it from its byte 1.
        public static byte[] CreateCanRelayDataPackage(byte nodeId, byte[] nodeRequest)
        {
            // Example: nodeId 3 and request {0x02, 0x08} give {0x02, 0x61, 0x03, 0x08}.
            return new byte[] { ReportId, CanRelayCommand, nodeId }.Concat(nodeRequest.Skip(1)).ToArray();
        }

        public static byte[] CreateFirmwareStartDataPackage(int size)
        {
            // Example: size 300 is written as 2C 01 00 00.
            return new byte[] { ReportId, FirmwareStartCommand }.Concat(LittleEndian((uint)size)).ToArray();
        }

        public static byte[] CreateFirmwareDataDataPackage(int offset, byte[] chunk)
        {
            // Layout: report id, command, 4-byte offset, a single length byte, then the chunk.
            return new byte[] { ReportId, FirmwareDataCommand }
                .Concat(LittleEndian((uint)offset))
                .Append((byte)chunk.Length)
                .Concat(chunk)
                .ToArray();
        }

        public static byte[] CreateFirmwareEndDataPackage()
        {
            return new byte[] { ReportId, FirmwareEndCommand };
        }

        private static byte[] LittleEndian(uint value)
        {
            return new[] { (byte)value, (byte)(value >> 8), (byte)(value >> 16), (byte)(value >> 24) };
        }
    }
}
