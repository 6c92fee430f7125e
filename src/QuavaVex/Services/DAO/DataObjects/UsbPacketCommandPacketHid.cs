/*
 * Packed HID command layout of one id byte, a command byte and a sub-command byte, followed by a
 * data block. UsbPacketData forces 61 bytes, so the whole struct spans 64 bytes.
 */
using System.Runtime.InteropServices;

namespace QuavaVex.Services.DAO.DataObjects
{
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct UsbPacketCommandPacketHid
    {
        public byte id;
        public byte usbCommand;
        public byte subCommand;
        public UsbPacketData data;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1, Size = 61)]
    public struct UsbPacketData
    {
        public byte value;
    }
}
