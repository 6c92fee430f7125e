/*
 * Option byte for Set_Analog_Options requests, covering calibration mode and calibration progress.
 */
namespace Race_Hub_Scripts.SimSportsDevices.DataObjects.Pedals
{
    public enum SetAnalogOptions : byte
    {
        Set_Calibration_Mode = 0x11,
        Set_Calibration_In_Progress = 0x12
    }
}
