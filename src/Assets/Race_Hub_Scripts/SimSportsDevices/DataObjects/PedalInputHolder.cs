/*
 * One pedal's values at each stage (raw, filtered, calibrated and gamepad output) plus its
 * deadzone, response curve and sensor range.
 */
namespace Assets.Race_Hub_Scripts.SimSportsDevices.DataObjects
{
    public class PedalInputHolder
    {
        public int raw;
        public int filtered;
        public int calibrated;
        public int gamepad;
        public int deadzone;
        public int responseCurve;
        public int sensorMin;
        public int sensorMax;
    }
}
