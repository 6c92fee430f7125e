/*
 * Sub-function bytes for writing or reading an analog option.
 */
namespace QuavaVex.Services.Analog
{
    public enum SubFunctionAnalog : byte
    {
        SET_ANALOG_OPT = 0x30,
        GET_ANALOG_OPT = 0x31
    }
}
