/*
 * Classifies a firmware version's update status; Unknown is zero, the default value.
 */
namespace QuavaVex.Services.SoftwareUpdate
{
    public enum UpdateState
    {
        Unknown = 0,
        Official,
        Beta,
        OutDated,
        UnsupportedTooNew,
        UnsupportedTooOld,
        pending,
        deprecated
    }
}
