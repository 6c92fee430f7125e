/*
 * Display color styles; MinValue and MaxValue only bracket the real styles so code can loop over
 * the range.
 */
namespace Assets.Race_Hub_Scripts.Services.SimData
{
    public enum ColorStyleNamesDisplay
    {
        MinValue = 0,
        NONE,
        NORMAL_OFFWHITE,
        POSITIVE_GREEN,
        BESTOFALL_PURPLE,
        NEGATIVE_RED,
        PITLIMITER_BLUE,
        MaxValue
    }
}
