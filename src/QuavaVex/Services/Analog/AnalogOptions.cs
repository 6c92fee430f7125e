/*
 * Selector byte for an analog option. CurrentProfileID is the one SetGameProfileID writes.
 */
namespace QuavaVex.Services.Analog
{
    public enum AnalogOptions : byte
    {
        CurrentProfileID = 0x20
    }
}
