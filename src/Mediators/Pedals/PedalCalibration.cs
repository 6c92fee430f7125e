/*
 * Names the calibration and deadzone limits of a pedal axis, valued 0 to 5 in declaration order.
 */
namespace Mediators.Pedals
{
    public enum PedalCalibration
    {
        InnerDeadzone,
        OuterDeadzone,
        MinCalibration,
        MaxCalibration,
        SensorMax,
        SensorMin
    }
}
