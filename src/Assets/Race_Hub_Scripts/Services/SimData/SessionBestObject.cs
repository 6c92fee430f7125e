/*
 * A best time with its lap number and driver; driverID starts at -1.
 */
namespace Assets.Race_Hub_Scripts.Services.SimData
{
    public class SessionBestObject
    {
        public int driverID = -1;
        public int lapNum;
        public CustomTimes time;
    }
}
