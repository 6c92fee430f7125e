/*
 * Names the modes a device's communication queue can run in.
 */
namespace QuavaVex.Services.DAO
{
    public enum QueueExecutionState
    {
        PrimaryQueue,
        ReplacementQueue,
        SendLedOverride,
        NoActions
    }
}
