/*
 * Lists replacement-queue commands; input polling is the only one.
 */
namespace QuavaVex.Services.DAO
{
    public enum UniqueReplacementQueueCommand
    {
        GetInput
    }
}
