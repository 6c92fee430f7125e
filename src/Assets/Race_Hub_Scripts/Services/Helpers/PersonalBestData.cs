/*
 * Nested types for personal-best data: a distance unit, a bare array of millisecond times, and one
 * sector's times together with the index they start at.
 */
namespace Assets.Race_Hub_Scripts.Services.Helpers
{
    public class PersonalBestData
    {
        public enum Unit
        {
            meters
        }

        public class DataObjectNoHeader
        {
            public int[] timesInMS;
        }

        public class PB_SectorDataObject
        {
            public int sector;
            public int startIdx;
            public DataObjectNoHeader sectorData;
        }
    }
}
