/*
 * Race flags numbered from 1; SimConnect maps flag n to bit n - 1.
 */
namespace Assets.Race_Hub_Scripts.Services.SimData
{
    public enum FIA_Flags
    {
        Green = 1,
        Yellow,
        Blue,
        White,
        Chequered,
        Red,
        Black,
        Maxvalue
    }
}
