/*
 * Works on the per-driver state in driversDictionary. It sets the in-lap and out-lap marks when
 * pit state changes, records sector times on the running lap and moves the sector pointer forward,
 * sums the sector times before a given sector, and finds best-lap and best-sector lap numbers for
 * a driver, a car class or the whole session. Sectors are 1-based, while the arrays behind them
 * are 0-based. Lookups return -1 or null when nothing matches, and the helpers that index directly
 * assume the driver is already registered.
 */
using System;
using System.Collections.Generic;
using Assets.Race_Hub_Scripts.Classes;

namespace Assets.Race_Hub_Scripts.Services.SimData
{
    public static partial class GlobalSimData
    {
        private static void UpdatePitState(int driverID, PitState pitState)
        {
            // This looks up the driver directly with no TryGetValue check, unlike the lookups
            // further down.
            DriverRH driver = driversDictionary[driverID];
            // Leaving the track, for either PitLane or InPitBox, marks an in-lap, and coming back
            // onto the track marks an out-lap. A move from PitLane to InPitBox sets neither mark,
            // and this method never clears them.
            if (driver.PitState == PitState.OnTrack && pitState != PitState.OnTrack)
            {
                driver.inLap = true;
            }
            else if (driver.PitState != PitState.OnTrack && pitState == PitState.OnTrack)
            {
                driver.outLap = true;
            }
            driver.PitState = pitState;
        }

        private static CustomTimes GetCombinedSectorTime(int driverID, int sectorsBefore)
        {
            if (!driversDictionary.TryGetValue(driverID, out DriverRH driver))
            {
                // An unknown driver gets a default time: 0 ms, valid, dec 0.
                return new CustomTimes();
            }
            CustomTimes[] sectors = driver.laps[0].sectors;
            int total = 0;
            bool invalid = false;
            // Sums the first sectorsBefore sectors of the running lap, capped at the array length.
            // For example, sectorsBefore 2 with sectors [30000, 31000, 0] gives 61000. A sector
            // whose time is not positive adds nothing, but its invalid flag still counts.
            for (int i = 0; i < Math.Min(sectorsBefore, sectors.Length); i++)
            {
                if (sectors[i].totalTimeInMS > 0)
                {
                    total += sectors[i].totalTimeInMS;
                }
                invalid = invalid || sectors[i].inValid;
            }
            return new CustomTimes(total, invalid);
        }

        private static void AddCurrentSector(int driverID, CustomTimes sectorTime, int sectorNumber, bool moveToNextSector)
        {
            DriverRH driver = driversDictionary[driverID];
            // sectorNumber is 1-based; 0 or a number past the sector count fails on this index.
            driver.laps[0].sectors[sectorNumber - 1] = sectorTime;
            driver.sectorCompleted = sectorNumber;
            // Sector n uses the n-th KeyShort value after CurLpt, so those enum members must stay
            // consecutive.
            KeyShort key = KeyShort.CurLpt + sectorNumber;
            driver.infoDictionary[key] = sectorTime;
            // Invalid times are shown red and valid ones off-white.
            driver.colorDictionary[key] = sectorTime.inValid ? ColorStyleNamesDisplay.NEGATIVE_RED : ColorStyleNamesDisplay.NORMAL_OFFWHITE;
            if (moveToNextSector)
            {
                // For example, with inSector 1 and sectorNumber 1, UpdateSector(2) sees a one-step
                // advance, sets sectorCompleted to 1 and inSector to 2.
                UpdateSector(driverID, sectorNumber + 1);
            }
        }

        private static void UpdateSector(int driverID, int sector)
        {
            DriverRH driver = driversDictionary[driverID];
            // Only a one-step advance records the sector just left as completed. A jump, or a wrap
            // back to sector 1, only moves inSector.
            if (sector == driver.inSector + 1)
            {
                driver.sectorCompleted = driver.inSector;
            }
            driver.inSector = sector;
        }

        private static int GetBestLapNum(int driverID)
        {
            if (!driversDictionary.TryGetValue(driverID, out DriverRH driver) || driver.bestLapNums.Count == 0)
            {
                return -1;
            }
            // The first entry in bestLapNums is taken as the best lap; an unknown driver or an
            // empty list gives -1.
            return driver.bestLapNums[0];
        }

        private static int GetBestSectorLapNum(int driverID, int sector)
        {
            if (!driversDictionary.TryGetValue(driverID, out DriverRH driver))
            {
                return -1;
            }
            // Sector 0, a sector past the array, or a sector with no entries gives -1.
            if (sector < 1 || sector > driver.bestSectorsLapNums.Length || driver.bestSectorsLapNums[sector - 1].Count == 0)
            {
                return -1;
            }
            int lapNum = driver.bestSectorsLapNums[sector - 1][0];
            // The lap number must be a valid lapsData index; for example, with 3 entries, lap 3
            // gives -1.
            return lapNum < driver.lapsData.Count ? lapNum : -1;
        }

        private static SessionBestObject GetClassBestSectorObject(int sector, string carClass)
        {
            // A null or empty class name, or a class with no entry, gives null.
            if (string.IsNullOrEmpty(carClass) || !classBestSectorsObjDictionary.TryGetValue(carClass, out List<SessionBestObject>[] sectors))
            {
                return null;
            }
            return FirstOfSector(sectors, sector);
        }

        private static SessionBestObject GetSessionBestSectorObject(int sector)
        {
            return FirstOfSector(sessionBestSectorsObj, sector);
        }

        private static SessionBestObject FirstOfSector(List<SessionBestObject>[] sectors, int sector)
        {
            // Uses the same 1-based guard and returns the first object listed for the sector, or
            // null.
            if (sector < 1 || sector > sectors.Length || sectors[sector - 1].Count == 0)
            {
                return null;
            }
            return sectors[sector - 1][0];
        }

        /// <summary>
        /// A soft reset clears only the start and last-reading tracking; a hard reset also clears
        /// the average consumption, the maximum and the per-lap target.
        /// </summary>
        public static void ResetFuel(bool hardReset)
        {
            fuelAtStart = 0;
            fuelCalculationStart = 0;
            lastFuelleft = 0;
            if (hardReset)
            {
                fuelConsumAverage = 0;
                fuelMax = 0;
                fuelTargetPerlap = 0;
            }
        }
    }
}
