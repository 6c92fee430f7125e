/*
 * Holds one analog pin's settings: calibration bounds, deadzone percentages, response-curve points
 * with their chart data, and pedal position. GetCalibrationsAndDeadzone copies the four
 * calibration and deadzone values into a new ReadOnlyAnalogPin.
 */
using System.Collections.Generic;
using AwesomeCharts;
using QuavaVex.Services.Analog;

namespace QuavaVex.SimSportsDevices.DataObjects
{
    public class AnalogPin
    {
        public int pinNumber;
        public ushort CalibrationMin;
        public ushort CalibrationMax;
        public int DeadzoneMinPercent;
        public int DeadzoneMaxPercent;
        public bool ResponseCurveActive;
        public ushort[] ResponseCurve;
        public List<LineEntry> responseCurveUiData;
        public byte PedalPosition;

        public ReadOnlyAnalogPin GetCalibrationsAndDeadzone()
        {
            return new ReadOnlyAnalogPin(CalibrationMin, CalibrationMax, DeadzoneMinPercent, DeadzoneMaxPercent);
        }
    }
}
