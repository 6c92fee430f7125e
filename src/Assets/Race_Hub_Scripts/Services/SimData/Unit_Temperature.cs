/*
 * Temperature units; Celsius is the only value and the default.
 */
namespace Assets.Race_Hub_Scripts.Services.SimData
{
    public enum Unit_Temperature
    {
        Celsius
    }
}
