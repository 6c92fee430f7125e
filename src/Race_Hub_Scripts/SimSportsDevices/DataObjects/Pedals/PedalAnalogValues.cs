/*
 * Eight packed 16-bit values for one analog input, in this order: raw, filtered, calibrated,
 * deadzone, response curve and gamepad, then the sensor minimum and maximum.
 */
using System.Runtime.InteropServices;

namespace Race_Hub_Scripts.SimSportsDevices.DataObjects.Pedals
{
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct PedalAnalogValues
    {
        public ushort raw;
        public ushort filtered;
        public ushort calibrated;
        public ushort deadzone;
        public ushort responseCurve;
        public ushort gamepad;
        public ushort sensorMin;
        public ushort sensorMax;
    }
}
