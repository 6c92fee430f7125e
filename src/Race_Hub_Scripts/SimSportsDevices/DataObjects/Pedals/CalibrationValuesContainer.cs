/*
 * Serializable holder for one pedal's calibration data: its position byte, range minimum and
 * maximum, and the range needed.
 */
using System;

namespace Race_Hub_Scripts.SimSportsDevices.DataObjects.Pedals
{
    [Serializable]
    public class CalibrationValuesContainer
    {
        public byte PedalPosition;
        public float CalibrationRangeMin;
        public float CalibrationRangeMax;
        public float CalibrationRangeNeeded;
    }
}
