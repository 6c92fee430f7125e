/*
 * Creates one AnalogPin per pin, numbered from 0. Each pin gets calibration 0 to 65535 and its own
 * 11-point straight-line response curve.
 */
namespace QuavaVex.SimSportsDevices.DataObjects
{
    public class AnalogSettings
    {
        public AnalogPin[] AnalogPins { get; }

        public AnalogSettings(int pinCount)
        {
            AnalogPins = new AnalogPin[pinCount];
            for (int i = 0; i < pinCount; i++)
            {
                var curve = new ushort[11];
                for (int point = 0; point < curve.Length; point++)
                {
                    // Integer steps: point 5 gives 5 * 65535 / 10 = 327675 / 10 = 32767, and point
                    // 10 gives 65535.
                    curve[point] = (ushort)(point * 65535 / 10);
                }

                AnalogPins[i] = new AnalogPin
                {
                    pinNumber = i,
                    CalibrationMin = 0,
                    CalibrationMax = 65535,
                    ResponseCurve = curve
                };
            }
        }
    }
}
