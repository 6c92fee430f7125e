/*
 * Calibration mode byte, where manual is 0 and automatic is 1.
 */
namespace Race_Hub_Scripts.SimSportsDevices.DataObjects.Pedals
{
    public enum PedalCalibrationModeType : byte
    {
        Manual = 0,
        Automatic = 1
    }
}
