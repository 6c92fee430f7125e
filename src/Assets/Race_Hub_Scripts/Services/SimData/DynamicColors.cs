/*
 * Color names; Minvalue and Maxvalue are bounds, not colors.
 */
namespace Assets.Race_Hub_Scripts.Services.SimData
{
    public enum DynamicColors
    {
        Minvalue = 0,
        White,
        Purple,
        Blue,
        Green,
        Yellow,
        Red,
        Orange,
        Maxvalue
    }
}
