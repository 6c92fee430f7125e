/*
 * Two-byte major/minor version with no padding, for byte-exact marshalling.
 */
using System.Runtime.InteropServices;

namespace QuavaVex.SimSportsDevices.Devices.Wheel
{
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct USB_BOOTLOADER_VERSION_TYPE
    {
        public byte MAJOR;
        public byte MINOR;
    }
}
