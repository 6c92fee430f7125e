/*
 * Direction of a device list change carried by DeviceChangedEventArgs.
 */
namespace QuavaVex.SimSportsDevices.Manager
{
    public enum DeviceChangedEventType
    {
        Added,
        Removed
    }
}
