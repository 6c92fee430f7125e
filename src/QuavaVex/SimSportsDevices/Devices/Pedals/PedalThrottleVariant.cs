/*
 * Byte-backed throttle sensor variant with a single Hall value.
 */
namespace QuavaVex.SimSportsDevices.Devices.Pedals
{
    public enum PedalThrottleVariant : byte
    {
        ThrottleVariantHall = 0
    }
}
