/*
 * Immutable snapshot of one analog pin's calibration bounds and deadzone percentages. The
 * calibration values are ushorts and the deadzones are ints.
 */
namespace QuavaVex.Services.Analog
{
    public readonly struct ReadOnlyAnalogPin
    {
        public ReadOnlyAnalogPin(ushort calibrationMin, ushort calibrationMax, int deadzoneMinPercent, int deadzoneMaxPercent)
        {
            CalibrationMin = calibrationMin;
            CalibrationMax = calibrationMax;
            DeadzoneMinPercent = deadzoneMinPercent;
            DeadzoneMaxPercent = deadzoneMaxPercent;
        }

        public ushort CalibrationMin { get; }
        public ushort CalibrationMax { get; }
        public int DeadzoneMinPercent { get; }
        public int DeadzoneMaxPercent { get; }
    }
}
