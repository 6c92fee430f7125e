/*
 * Packed display status wrapping only the five-byte touch status.
 */
using System.Runtime.InteropServices;

namespace QuavaVex.SimSportsDevices.SharedResources
{
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct USB_DISPLAY_STATUS_TYPE
    {
        public USB_TOUCH_STATUS_TYPE TouchStatus;
    }
}
