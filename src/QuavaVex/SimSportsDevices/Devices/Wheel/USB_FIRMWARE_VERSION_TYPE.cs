/*
 * Packed 4 bytes: major, minor, then a 16-bit build in the machine's byte order.
 */
using System.Runtime.InteropServices;

namespace QuavaVex.SimSportsDevices.Devices.Wheel
{
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct USB_FIRMWARE_VERSION_TYPE
    {
        public byte MAJOR;
        public byte MINOR;
        public ushort BUILD;
    }
}
