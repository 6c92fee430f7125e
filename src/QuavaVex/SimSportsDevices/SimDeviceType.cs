/*
 * None is 0 and none is 1; Pedal continues at 2, Wheelbase 3, SteeringWheel 4, Display 5.
 */
namespace QuavaVex.SimSportsDevices
{
    public enum SimDeviceType
    {
        None = 0,
        none = 1,
        Pedal,
        Wheelbase,
        SteeringWheel,
        Display
    }
}
