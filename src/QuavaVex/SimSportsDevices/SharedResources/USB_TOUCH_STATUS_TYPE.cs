/*
 * Packed 5 bytes: touch flag, then X and Y as 16-bit values with no padding.
 */
using System.Runtime.InteropServices;

namespace QuavaVex.SimSportsDevices.SharedResources
{
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct USB_TOUCH_STATUS_TYPE
    {
        public byte Touched;
        public ushort X;
        public ushort Y;
    }
}
