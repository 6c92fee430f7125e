/*
 * Two-byte request header: the collection byte, then the group command byte.
 */
using System.Runtime.InteropServices;

namespace QuavaVex.SimSportsDevices.Devices.Wheel
{
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct USB_COMMAND_HEADER_TYPE
    {
        public byte UsbCollection;
        public byte UsbGroupCommand;
    }
}
