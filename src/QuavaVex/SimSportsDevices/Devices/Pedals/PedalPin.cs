/*
 * Pin indices 0 to 2, matching AnalogSettings and input holder slots.
 */
namespace QuavaVex.SimSportsDevices.Devices.Pedals
{
    public enum PedalPin
    {
        Throttle = 0,
        Brake = 1,
        Clutch = 2
    }
}
