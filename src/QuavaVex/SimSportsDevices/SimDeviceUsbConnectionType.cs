/*
 * Transport kinds a device can be reached through.
 */
namespace QuavaVex.SimSportsDevices
{
    public enum SimDeviceUsbConnectionType
    {
        Win32,
        WinUsb,
        HiCan
    }
}
