/*
 * Sub-function byte that follows the device collection in pedal USB commands; FuncUtil checks it
 * at buffer index 2.
 */
namespace Race_Hub_Scripts.SimSportsDevices.DataObjects.Pedals
{
    public enum PedalSubFunctions : byte
    {
        Get_All_Device_Info = 0x01,
        Set_Analog_Options = 0x30,
        Get_Analog_Options = 0x31,
        Get_Pedal_Position = 0x32,
        Set_Mech_Overrides = 0x40,
        Get_Mech_Overrides = 0x41,
        Get_Mech_Layout = 0x43,
        SET_GAME_ABS = 0x50,
        GET_GAME_ABS = 0x51
    }
}
