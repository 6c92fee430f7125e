/*
 * Stores one lap's total time plus one CustomTimes per sector; every entry is zero until it is
 * filled in.
 */
using Assets.Race_Hub_Scripts.Services.SimData;

namespace Assets.Race_Hub_Scripts.Classes
{
    public class Lap
    {
        public CustomTimes time;
        public CustomTimes[] sectors;

        public Lap(int sectorCount)
        {
            sectors = new CustomTimes[sectorCount];
        }
    }
}
