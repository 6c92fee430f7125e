/*
 * Kinds of time for CustomTimes; only empty exists, and it is the default.
 */
namespace Assets.Race_Hub_Scripts.Services.SimData
{
    public enum TimeType
    {
        empty = 0
    }
}
