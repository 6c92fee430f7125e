/*
 * Packed 8-byte reply: 2 header bytes, a 4-byte firmware version and a 2-byte bootloader version,
 * read from reply byte 1.
 */
using System.Runtime.InteropServices;

namespace QuavaVex.SimSportsDevices.Devices.Wheel
{
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct USB_FIRMWARE_VERSION_RESP
    {
        public byte UsbCollection;
        public byte UsbGroupCommand;
        public USB_FIRMWARE_VERSION_TYPE Version;
        public USB_BOOTLOADER_VERSION_TYPE BootloaderVersion;
    }
}
