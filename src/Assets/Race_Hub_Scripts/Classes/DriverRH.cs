/*
 * Holds one driver's timing state: laps with their sector times, the current sector and the last
 * sector completed, the pit state with in-lap and out-lap marks, per-key display values, colors,
 * change times and deltas, and lists of lap numbers for the best lap and best sectors. The
 * constructor sizes all of these from the sector count and the number of completed laps.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Assets.Race_Hub_Scripts.Services.Helpers;
using Assets.Race_Hub_Scripts.Services.SimData;

namespace Assets.Race_Hub_Scripts.Classes
{
    public class DriverRH
    {
        public bool isFinished;
        public CustomTimes TimePenalty;
        // laps[0] is the running lap; laps.Count - 1 laps are completed.
        public List<Lap> laps;
        public int inSector;
        public int sectorCompleted;
        /// <summary>
        /// These are concurrent maps keyed by KeyShort; AddCurrentSector writes the sector time
        /// into the info map and its color into the color map.
        /// </summary>
        public ConcurrentDictionary<KeyShort, object> infoDictionary;
        public ConcurrentDictionary<KeyShort, ColorStyleNamesDisplay> colorDictionary;
        public ConcurrentDictionary<KeyShort, DateTime> lastChangedDictionary;
        public ConcurrentDictionary<KeyShort, CustomTimes> deltaDictionary;
        public PitState PitState;
        public double lapDistanceInPercent;
        public double totalDistanceInPercent;
        public CustomTimes totalLapsCompletedTime;
        public bool inLap;
        public bool outLap;
        public List<int[]> lapsData;
        public int currentLapIdxWritten;
        public string carClassName;
        public List<int> bestLapNums;
        public List<int>[] bestSectorsLapNums;

        public DriverRH(int sectorCount, int lapsCompleted, double trackLength, bool hasOpponentsData, PersonalBestData.Unit unit, int resolution, string carClass = null)
        {
            // One running lap plus lapsCompleted empty laps, so laps.Count is lapsCompleted + 1.
            laps = new List<Lap> { new Lap(sectorCount) };
            lapsData = new List<int[]>();
            if (trackLength > 0)
            {
                // One slot per resolution units of track length, truncated; for example, length
                // 5000 with resolution 10 gives 500 slots. When the length is not positive,
                // lapsData stays empty for every lap.
                lapsData.Add(new int[(int)(trackLength / resolution)]);
            }
            for (int i = 0; i < lapsCompleted; i++)
            {
                laps.Add(new Lap(sectorCount));
                if (trackLength > 0)
                {
                    // Completed laps get null placeholders so that a lapsData index lines up with
                    // the matching laps index.
                    lapsData.Add(null);
                }
            }
            inSector = 0;
            // -1 means no sector has been completed yet.
            sectorCompleted = -1;
            infoDictionary = new ConcurrentDictionary<KeyShort, object>();
            colorDictionary = new ConcurrentDictionary<KeyShort, ColorStyleNamesDisplay>();
            lastChangedDictionary = new ConcurrentDictionary<KeyShort, DateTime>();
            deltaDictionary = new ConcurrentDictionary<KeyShort, CustomTimes>();
            bestLapNums = new List<int>();
            // One list per sector; sector n is stored at index n - 1.
            bestSectorsLapNums = new List<int>[sectorCount];
            for (int i = 0; i < sectorCount; i++)
            {
                bestSectorsLapNums[i] = new List<int>();
            }
            carClassName = carClass;
            PitState = PitState.OnTrack;
        }
    }
}
