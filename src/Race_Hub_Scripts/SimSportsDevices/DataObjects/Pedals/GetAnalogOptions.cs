/*
 * Option byte for Get_Analog_Options requests; only calibration mode is defined.
 */
namespace Race_Hub_Scripts.SimSportsDevices.DataObjects.Pedals
{
    public enum GetAnalogOptions : byte
    {
        Get_Calibration_Mode = 0x11
    }
}
