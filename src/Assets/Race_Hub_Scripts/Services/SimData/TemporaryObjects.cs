/*
 * Holds availableNew, the Off/On marker that GlobalData uses for availability.
 */
namespace Assets.Race_Hub_Scripts.Services.SimData
{
    public static class TemporaryObjects
    {
        public enum availableNew
        {
            Off = 0,
            On = 1
        }
    }
}
