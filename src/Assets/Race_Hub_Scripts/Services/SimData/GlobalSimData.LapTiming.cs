/*
 * Turns each driver's live lap samples into timing and delta values for display.
 * UpdateCurrentLapTime takes one sample (lap time, sector, lap distance, pit state), cleans it up,
 * and handles sector changes. It then writes the current lap, race and sector times into the
 * driver's info and color dictionaries. It also records a time trace in lapsData[0]: the lap time
 * at each distance slot. The Get* helpers compare that trace at the current slot with a reference
 * trace and return signed deltas, where negative means ahead. The shared state is static:
 * driversDictionary, sectorStartIndex, the personal-best and session-best objects, and the global
 * dataDictionary and colorDictionary. The trace slot must be written before any delta is read,
 * because every delta subtracts from lapsData[0] at that slot.
 */
using QuavaVex.Services;
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Xml.Schema;
using UnityEngine;

namespace Assets.Race_Hub_Scripts.Services.SimData
{
    public static partial class GlobalSimData
    {
        /// <summary>
        /// Handles one sample for one driver. Returns false when the sample is dropped: unknown
        /// driver, a start-line sample with no time, an exact repeat of the last sample, or no
        /// laps. Otherwise returns true after storing whatever the available data allows. addSector
        /// lets a sector change store the finished sector's time, which is derived from the lap
        /// time.
        /// </summary>
        public static bool UpdateCurrentLapTime(int driverID, CustomTimes currentLapTime, int sector, double lapDistanceInPercent, PitState pitState, bool addSector = false)
        {
            if (!driversDictionary.ContainsKey(driverID))
            {
                return false;
            }
            // validSector controls whether a sector change may record a sector start slot.
            // sectorJustStarted is set only for a valid step from sector n-1 to n.
            bool validSector = true;
            bool sectorJustStarted = false;
            // Sector 1 and anything lower are never treated as a valid start. Values below 1 are
            // clamped to 1, so the later sector - 1 indexing stays at 0 or above. A sector beyond
            // the sectorStartIndex table is also marked not valid but is kept as it is.
            if (sector < 2)
            {
                validSector = false;
                if (sector < 1)
                {
                    sector = 1;
                }
            }
            else if (sector > sectorStartIndex.Length)
            {
                validSector = false;
            }
            // Fires only while timeAtFirstLapStartinMS still holds -1, so it runs at most once. It
            // applies only to the player on the first lap, between 0 and 20% of the lap, in a race
            // that is time based and not lap based. A negative lap time is stored as 0.
            if (timeAtFirstLapStartinMS == -1 && driverID == playerID && lapDistanceInPercent > 0 && lapDistanceInPercent < 0.2 && driversDictionary[(int)playerID].laps.Count == 1 && raceLength.timeBased && !raceLength.lapBased)
            {
                if (currentLapTime.totalTimeInMS >= 0)
                {
                    timeAtFirstLapStartinMS = currentLapTime.totalTimeInMS;
                }
                else
                {
                    timeAtFirstLapStartinMS = 0;
                }
            }
            // A negative distance is read as the end of the previous lap wrapping round. For
            // example, -0.02 becomes 0.98. A distance above 1 is capped at 1. Both cases also mark
            // the sector as not valid.
            if (lapDistanceInPercent < 0)
            {
                validSector = false;
                lapDistanceInPercent++;
            }
            else if (lapDistanceInPercent > 1)
            {
                validSector = false;
                lapDistanceInPercent = 1;
            }

            // Every stored lap time leaves here with dec set to 1.
            if(currentLapTime.dec != 1)
            {
                currentLapTime.dec = 1;
            }

            try
            {
                // The pit state is brought up to date before the sector logic runs.
                if (driversDictionary[driverID].PitState != pitState)
                {
                    UpdatePitState(driverID, pitState);
                }
                // Sector bookkeeping runs only when the reported sector differs from the one the
                // driver is already in.
                if (driversDictionary[driverID].inSector != sector)
                {
                    if (validSector)
                    {
                        if (driversDictionary[driverID].inSector == (sector - 1))
                        {
                            sectorJustStarted = true;
                        }
                    }
                    // When addSector is set and the driver moved forward by exactly one sector,
                    // the finished sector's time is the lap time minus the combined time
                    // GetCombinedSectorTime gives for index sector - 2. For example, entering
                    // sector 3 at 61000 ms with a combined 30000 ms stores 31000 ms as sector 2.
                    // It is invalid if the lap or that stored sector is invalid.
                    if ((driversDictionary[driverID].inSector == (sector - 1) && sector > 1) && addSector == true)
                    {
                        var CombSecTimes = GetCombinedSectorTime(driverID, sector - 2);
                        if (currentLapTime.totalTimeInMS > CombSecTimes.totalTimeInMS)
                        {
                            var secTime = currentLapTime.totalTimeInMS - CombSecTimes.totalTimeInMS;
                            var invalid = currentLapTime.inValid || driversDictionary[driverID].laps[0].sectors[sector - 2].inValid;
                            AddCurrentSector(driverID, new CustomTimes(secTime, invalid, 3), sector - 1, true);
                        }
                        else
                        {
                            // A lap time no greater than the combined earlier sectors would give a
                            // zero or negative sector time, so only the sector change is applied.
                            UpdateSector(driverID, sector);
                        }
                    }
                    else
                    {
                        UpdateSector(driverID, sector);
                    }
                }
            }
            catch (Exception e)
            {
                // Exceptions from sector bookkeeping are reported and counted, and processing of
                // the sample goes on.
                ErrorInformer.AddException(e);
                catchCount++;
            }

            // A sample at or before the line with no time only passes on its invalid flag, to the
            // lap and the current sector, then is dropped. The sector is at least 1 here because
            // of the clamp above.
            if (lapDistanceInPercent <= 0 && currentLapTime.totalTimeInMS <= 0)
            {
                if (currentLapTime.inValid)
                {
                    driversDictionary[driverID].laps[0].time.inValid = true;
                    driversDictionary[driverID].laps[0].sectors[sector - 1].inValid = true;
                }
                return false;
            }
            else if (driversDictionary[driverID].lapDistanceInPercent == lapDistanceInPercent && driversDictionary[driverID].laps[0].time.totalTimeInMS == currentLapTime.totalTimeInMS)
            {
                return false;
            }

            if (driversDictionary[driverID].laps.Count < 1)
            {
                return false;
            }

            // The cap keeps the trace slot index below the array length later on. For example,
            // with 1000 slots, 0.999 gives slot 999.
            if (lapDistanceInPercent >= 1)
            {
                lapDistanceInPercent = 0.999;
            }
            else if (lapDistanceInPercent < 0)
            {
                lapDistanceInPercent = 0;
            }

            // A negative lap time is stored as 0. It is flagged invalid when the driver is on an
            // in lap or out lap, or the time was already invalid.
            if (currentLapTime.totalTimeInMS < 0)
            {
                currentLapTime = new CustomTimes(0, currentLapTime.inValid || driversDictionary[driverID].inLap || driversDictionary[driverID].outLap);
            }

            driversDictionary[driverID].lapDistanceInPercent = lapDistanceInPercent;
            // totalDistanceInPercent counts finished laps plus the current fraction. For example,
            // 3 entries in laps and 0.4 of the way round gives 2.4.
            driversDictionary[driverID].totalDistanceInPercent = driversDictionary[driverID].laps.Count - 1 + lapDistanceInPercent;
            driversDictionary[driverID].laps[0].time = currentLapTime;
            driversDictionary[driverID].infoDictionary[KeyShort.CurLpt] = currentLapTime;
            bool invalidValue = driversDictionary[driverID].totalLapsCompletedTime.inValid || currentLapTime.inValid;
            // Race time is the sum of completed-lap time and the current lap time. Either part
            // being invalid makes the sum invalid.
            driversDictionary[driverID].infoDictionary[KeyShort.RaceTime] = new CustomTimes(driversDictionary[driverID].totalLapsCompletedTime.totalTimeInMS + currentLapTime.totalTimeInMS, invalidValue);

            // The key for the live sector time is found by adding the sector number to CurLpt in
            // the KeyShort enum.
            KeyShort key = KeyShort.CurLpt + driversDictionary[driverID].inSector;

            // This branch runs only when inSector is a real index into this lap's sectors array.
            if (driversDictionary[driverID].laps[0].sectors.Length >= driversDictionary[driverID].inSector && driversDictionary[driverID].inSector > 0)
            {
                invalidValue = currentLapTime.inValid || driversDictionary[driverID].laps[0].sectors[driversDictionary[driverID].inSector - 1].inValid;
                if (driversDictionary[driverID].inSector == 1)
                {
                    // Sector 1's time equals the lap time. It is invalid when the driver is on an
                    // out lap.
                    invalidValue = invalidValue || driversDictionary[driverID].outLap;
                    driversDictionary[driverID].laps[0].sectors[0] = new CustomTimes(currentLapTime.totalTimeInMS, invalidValue);

                }
                else
                {
                    // A later sector's time is the lap time minus the earlier sectors that have a
                    // positive time. For example, with sectors of 30000 and 32000 ms and a lap
                    // time of 75000 ms in sector 3, the result is 13000 ms.
                    var prevAccuTime = 0;
                    for (int i = 1; i < driversDictionary[driverID].inSector; i++)
                    {
                        if(driversDictionary[driverID].laps[0].sectors[i - 1].totalTimeInMS > 0)
                        {
                            prevAccuTime += driversDictionary[driverID].laps[0].sectors[i - 1].totalTimeInMS;
                        }
                    }
                    // The last sector is also invalid on an in lap.
                    if(driversDictionary[driverID].inSector == driversDictionary[driverID].laps[0].sectors.Length)
                    {
                        invalidValue = invalidValue || driversDictionary[driverID].inLap;
                    }
                    // If the lap time is not beyond the earlier sectors, the stored sector time is
                    // left as it was rather than set to zero or a negative value.
                    if (currentLapTime.totalTimeInMS > prevAccuTime)
                    {
                        driversDictionary[driverID].laps[0].sectors[driversDictionary[driverID].inSector - 1] = new CustomTimes(currentLapTime.totalTimeInMS - prevAccuTime, invalidValue);
                    }
                    
                }
                driversDictionary[driverID].infoDictionary[key] = driversDictionary[driverID].laps[0].sectors[driversDictionary[driverID].inSector - 1];
                // The live sector value is shown red when invalid and off-white otherwise.
                if (driversDictionary[driverID].laps[0].sectors[driversDictionary[driverID].inSector - 1].inValid)
                {
                    driversDictionary[driverID].colorDictionary[key] = ColorStyleNamesDisplay.NEGATIVE_RED;
                }
                else
                {
                    driversDictionary[driverID].colorDictionary[key] = ColorStyleNamesDisplay.NORMAL_OFFWHITE;
                }
            }
            else if(driversDictionary[driverID].inSector == 1)
            {
                invalidValue = driversDictionary[driverID].outLap || currentLapTime.inValid || driversDictionary[driverID].laps[0].sectors[driversDictionary[driverID].inSector - 1].inValid;
                driversDictionary[driverID].laps[0].sectors[driversDictionary[driverID].inSector - 1] = new CustomTimes(currentLapTime.totalTimeInMS, invalidValue);
            }

            // From here, the lap as a whole counts as invalid on an in lap, an out lap or an
            // invalid time. This flag is used for lap coloring and for every delta below.
            invalidValue = driversDictionary[driverID].inLap || driversDictionary[driverID].outLap || currentLapTime.inValid;

            // Without a trace for the current lap no deltas can be computed, so only the current
            // lap color is set.
            if (driversDictionary[driverID].lapsData.Count == 0)
            {
                if (invalidValue)
                {
                    driversDictionary[driverID].colorDictionary[KeyShort.CurLpt] = ColorStyleNamesDisplay.NEGATIVE_RED;
                }
                else
                {
                    driversDictionary[driverID].colorDictionary[KeyShort.CurLpt] = ColorStyleNamesDisplay.NORMAL_OFFWHITE;
                }
                return true;
            }

            if (driversDictionary[driverID].lapsData[0] == null)
            {
                if (invalidValue)
                {
                    driversDictionary[driverID].colorDictionary[KeyShort.CurLpt] = ColorStyleNamesDisplay.NEGATIVE_RED;
                }
                else
                {
                    driversDictionary[driverID].colorDictionary[KeyShort.CurLpt] = ColorStyleNamesDisplay.NORMAL_OFFWHITE;
                }
                return true;
            }

            // The trace has one slot per fixed share of the lap. For example, 1000 slots at 0.4567
            // gives slot 456 (the cast truncates).
            var endIndex = (int)(driversDictionary[driverID].lapsData[0].Length * lapDistanceInPercent);


            // At the very start of the lap, slot 0 is reset to 0 so the new trace begins from
            // zero. No deltas are computed here.
            if (endIndex <= 0)
            {
                driversDictionary[driverID].lapsData[0][0] = 0;
                return true;
            }

            // sectorStartIndex is one static table shared by all drivers. It keeps the earliest
            // slot seen for each sector start, and is set when it holds a negative value or a
            // later slot than this one.
            if (sectorJustStarted)
            {
                if (sectorStartIndex[(sector - 1)] < 0 || sectorStartIndex[(sector - 1)] > endIndex)
                {
                    sectorStartIndex[(sector - 1)] = endIndex;
                }
            }

            // A sample in the slot already written, less than 100 ms newer than the stored time,
            // is skipped without recomputing deltas.
            if (endIndex == driversDictionary[driverID].currentLapIdxWritten && driversDictionary[driverID].lapsData[0][endIndex] > currentLapTime.totalTimeInMS - 100)
            {
                return true;
            }

            if (currentLapTime.totalTimeInMS > 0)
            {
                // slotsMoved is the number of slots the car moved since the last write. A gap of 2
                // to 99 slots is filled by linear interpolation, so later sector and lap deltas
                // have no zero holes. Larger gaps, such as a teleport or a reset, are left unfilled.
                int slotsMoved = endIndex - driversDictionary[driverID].currentLapIdxWritten;

                // Example: last write was slot 400 at 40000 ms, now slot 404 at 40400 ms.
                // slotsMoved is 4 and timePerSlot is 100, so slots 401 to 403 get 40100, 40200 and
                // 40300. Integer division truncates any remainder.
                if (slotsMoved < 100 && slotsMoved > 1)
                {
                    int timePerSlot = (currentLapTime.totalTimeInMS - driversDictionary[driverID].lapsData[0][driversDictionary[driverID].currentLapIdxWritten]) / slotsMoved;
                    int prevTime = driversDictionary[driverID].lapsData[0][driversDictionary[driverID].currentLapIdxWritten];
                    for (int i = 1; i < slotsMoved; i++)
                    {
                        prevTime += timePerSlot;
                        driversDictionary[driverID].lapsData[0][driversDictionary[driverID].currentLapIdxWritten + i] = prevTime;
                    }
                }

                driversDictionary[driverID].lapsData[0][endIndex] = currentLapTime.totalTimeInMS;
                // currentLapIdxWritten marks the last slot written. The next interpolation and the
                // 100 ms skip both use it as their starting point.
                driversDictionary[driverID].currentLapIdxWritten = endIndex;
            }

            if (currentLapTime.totalTimeInMS > 0)
            {
                // For the player only, live sector deltas are built against the last lap, the
                // driver's own best, the class best, the session best and the personal best. Each
                // delta is kept in deltaDictionary under its reference key plus the sector, and is
                // shown through the matching Delta*Sector key and color. A reference that is not
                // available leaves the earlier values in place.
                if (driverID == playerID)
                {
                    KeyShort deltaToType = KeyShort.LastLpt;
                    var deltaTime = GetDeltaSector(driverID, sector, endIndex, deltaToType);
                    if (deltaTime.HasValue)
                    {
                        var sectorDelta = deltaTime.Value;
                        // The delta carries its own sector's invalid flag, or the lap's.
                        sectorDelta.inValid = sectorDelta.inValid || invalidValue;
                        driversDictionary[driverID].deltaDictionary[deltaToType + sector] = sectorDelta;
                        driversDictionary[driverID].infoDictionary[KeyShort.DeltaLastSector] = sectorDelta;
                        driversDictionary[driverID].colorDictionary[KeyShort.DeltaLastSector] = GetDeltaColor(sectorDelta);
                    }

                    deltaToType = KeyShort.BestLpt;
                    deltaTime = GetDeltaSector(driverID, sector, endIndex, deltaToType);
                    if (deltaTime.HasValue)
                    {
                        var sectorDelta = deltaTime.Value;
                        sectorDelta.inValid = sectorDelta.inValid || invalidValue;
                        driversDictionary[driverID].deltaDictionary[deltaToType + sector] = sectorDelta;
                        driversDictionary[driverID].infoDictionary[KeyShort.DeltaBestSector] = sectorDelta;
                        driversDictionary[driverID].colorDictionary[KeyShort.DeltaBestSector] = GetDeltaColor(sectorDelta);
                    }

                    deltaToType = KeyShort.ClassBestLaptime;
                    deltaTime = GetDeltaSector(driverID, sector, endIndex, deltaToType);
                    if (deltaTime.HasValue)
                    {
                        var sectorDelta = deltaTime.Value;
                        sectorDelta.inValid = sectorDelta.inValid || invalidValue;
                        driversDictionary[driverID].deltaDictionary[deltaToType + sector] = sectorDelta;
                        driversDictionary[driverID].infoDictionary[KeyShort.DeltaClassBestSector] = sectorDelta;
                        driversDictionary[driverID].colorDictionary[KeyShort.DeltaClassBestSector] = GetDeltaColor(sectorDelta);
                    }

                    deltaToType = KeyShort.SBlpt;
                    deltaTime = GetDeltaSector(driverID, sector, endIndex, deltaToType);
                    if (deltaTime.HasValue)
                    {
                        var sectorDelta = deltaTime.Value;
                        sectorDelta.inValid = sectorDelta.inValid || invalidValue;
                        driversDictionary[driverID].deltaDictionary[deltaToType + sector] = sectorDelta;
                        driversDictionary[driverID].infoDictionary[KeyShort.DeltaSBestSector] = sectorDelta;
                        driversDictionary[driverID].colorDictionary[KeyShort.DeltaSBestSector] = GetDeltaColor(sectorDelta);
                    }

                    // The personal-best delta reads per-sector reference data instead of a lap
                    // trace from driversDictionary, so it has its own helper and no reference key.
                    deltaTime = GetDeltaSectorPB(sector, endIndex);
                    if (deltaTime.HasValue)
                    {
                        var sectorDelta = deltaTime.Value;
                        sectorDelta.inValid = sectorDelta.inValid || invalidValue;
                        driversDictionary[driverID].deltaDictionary[KeyShort.PBlpt + sector] = sectorDelta;
                        driversDictionary[driverID].infoDictionary[KeyShort.DeltaPBestSector] = sectorDelta;
                        driversDictionary[driverID].colorDictionary[KeyShort.DeltaPBestSector] = GetDeltaColor(sectorDelta);
                    }
                }
            }

            // historic delta values
            if (currentLapTime.totalTimeInMS < 3000) // 3 s
            {
                // During the first 3 s of a lap no live deltas are computed. The lap deltas are
                // copied from the delta dictionaries instead, for this driver and, for the player,
                // into the global dataDictionary. Values that are absent leave the display
                // unchanged.
                var deltaTemp = GetValue_Drivers_DeltaDictionary(driverID, KeyShort.BestLpt);
                if (deltaTemp.HasValue)
                {
                    driversDictionary[driverID].infoDictionary[KeyShort.DffBest] = deltaTemp;
                }

                deltaTemp = GetValue_Drivers_DeltaDictionary(driverID, KeyShort.ClassBestLaptime);
                if (deltaTemp.HasValue)
                {
                    driversDictionary[driverID].infoDictionary[KeyShort.DeltaClassBest] = deltaTemp;
                }

                deltaTemp = GetValue_Drivers_DeltaDictionary(driverID, KeyShort.SBlpt);
                if (deltaTemp.HasValue)
                {
                    driversDictionary[driverID].infoDictionary[KeyShort.DffSB] = deltaTemp;
                }

                if (driverID == playerID)
                {
                    deltaTemp = GetValue_Drivers_DeltaDictionary(driverID, KeyShort.LastLpt);
                    if (deltaTemp.HasValue)
                    {
                        dataDictionary[KeyShort.DffLast] = deltaTemp;
                    }

                    deltaTemp = GetValue_DeltaDictionary(KeyShort.PBlpt);
                    if (deltaTemp.HasValue)
                    {
                        dataDictionary[KeyShort.DffPB] = deltaTemp;
                    }
                }
            }
            else
            {
                // After 3 s, the lap deltas are live: the current lap time minus the reference
                // trace's time at the same slot.
                var DffBest = GetDeltaBest(driverID, currentLapTime, endIndex);
                var DffSB = GetDeltaSessionBest(currentLapTime, endIndex);

                // The invalid flag is replaced by the lap's invalid state, not combined with the
                // reference's.
                DffBest.inValid = invalidValue;
                DffSB.inValid = invalidValue;

                driversDictionary[driverID].infoDictionary[KeyShort.DffBest] = DffBest;
                driversDictionary[driverID].colorDictionary[KeyShort.DffBest] = GetDeltaColor(DffBest);

                // Class-best and session-best deltas are shown only when opponents' data exists.
                // Without a class, or a class best, DffCB is null and the old class value stays.
                if (hasOpponentsData)
                {
                    var DffCB = GetDeltaClassBest(currentLapTime, endIndex, driversDictionary[driverID].carClassName);

                    if (DffCB.HasValue)
                    {
                        var DffCBTemp = DffCB.Value;
                        DffCBTemp.inValid = invalidValue;
                        driversDictionary[driverID].infoDictionary[KeyShort.DeltaClassBest] = DffCBTemp;
                        driversDictionary[driverID].colorDictionary[KeyShort.DeltaClassBest] = GetDeltaColor(DffCBTemp);
                    }


                    driversDictionary[driverID].infoDictionary[KeyShort.DffSB] = DffSB;
                    driversDictionary[driverID].colorDictionary[KeyShort.DffSB] = GetDeltaColor(DffSB);
                }

                if (driverID == playerID)
                {
                    // The player also gets deltas to the last lap and the personal best, written
                    // to the global dictionaries instead of the driver's own.
                    var DffLast = GetDeltaLast(driverID, currentLapTime, endIndex);

                    DffLast.inValid = invalidValue;

                    dataDictionary[KeyShort.DffLast] = DffLast;
                    colorDictionary[KeyShort.DffLast] = GetDeltaColor(DffLast);

                    var DffPB = GetDeltaPersonalBest(currentLapTime, endIndex);
                    DffPB.inValid = invalidValue;

                    colorDictionary[KeyShort.DffPB] = GetDeltaColor(DffPB);
                    dataDictionary[KeyShort.DffPB] = DffPB;


                    // The bar values scale a delta so that 2000 ms maps to 1.0. For example, -500
                    // ms gives -0.25.
                    dataDictionary[KeyShort.DffBest_D_Bar] = (double)DffBest.totalTimeInMS / 2000;
                    dataDictionary[KeyShort.DffPB_D_Bar] = (double)DffPB.totalTimeInMS / 2000;
                    if (hasOpponentsData)
                    {
                        dataDictionary[KeyShort.DffSB_D_Bar] = (double)DffSB.totalTimeInMS / 2000;
                    }
                    driversDictionary[driverID].colorDictionary[KeyShort.CurLpt] = GetCurrentLapColor(DffBest, DffSB, DffPB.totalTimeInMS);
                }
                else
                {
                    if (hasOpponentsData)
                    {
                        // Other drivers pass a personal-best delta of 0, so the personal-best
                        // color is never chosen for them.
                        driversDictionary[driverID].colorDictionary[KeyShort.CurLpt] = GetCurrentLapColor(DffBest, DffSB, 0);
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Compares the player's time spent in the current sector with the stored personal-best
        /// data for that sector, up to the same slot. Negative means the player is ahead. Returns
        /// null when any part is missing, out of range or negative.
        /// </summary>
        private static CustomTimes? GetDeltaSectorPB(int sector, int endIndex)
        {
            CustomTimes? deltaSector = null;


            int sIndex = sector - 1;

            if (sIndex < 0 || sIndex >= sectorStartIndex.Length || sIndex >= personalBestSectorsData.Length)
            {
                return deltaSector;
            }

            if (playerID == null)
            {
                return deltaSector;
            }

            var driverID = (int)playerID;

            if (!driversDictionary.ContainsKey(driverID))
            {
                return deltaSector;
            }
            if (driversDictionary[driverID].laps[0].sectors == null)
            {
                return deltaSector;
            }
            if (driversDictionary[driverID].laps[0].sectors.Length < sIndex)
            {
                return deltaSector;
            }
            if (driversDictionary[driverID].laps[0].sectors[sIndex].totalTimeInMS <= 0)
            {
                return deltaSector;
            }
            if (driversDictionary[driverID].lapsData == null)
            {
                return deltaSector;
            }
            if (driversDictionary[driverID].lapsData.Count < 1)
            {
                return deltaSector;
            }
            if (driversDictionary[driverID].lapsData[0] == null)
            {
                return deltaSector;
            }
            if (sectorStartIndex[sIndex] < 0 || sectorStartIndex[sIndex] >= endIndex)
            {
                return deltaSector;
            }

            if (personalBestSectorsData[sIndex] == null)
            {
                return deltaSector;
            }

            if (personalBestSectorsData[sIndex].sector != sector)
            {
                return deltaSector;
            }

            // The personal-best data for a sector starts at its own startIdx, so the shared start
            // slot is mapped into that array. For example, a start slot of 300 with a
            // personal-best startIdx of 298 gives index 2. Current slot 350 then maps to 350 - 300
            // + 2 = 52.
            var startIdx = sectorStartIndex[sIndex] - personalBestSectorsData[sIndex].startIdx;

            if (startIdx < 0 || startIdx >= personalBestSectorsData[sIndex].sectorData.timesInMS.Length)
            {
                return deltaSector;
            }

            var endIdx = endIndex - sectorStartIndex[sIndex] + startIdx;

            if (endIdx < 0 || endIdx >= personalBestSectorsData[sIndex].sectorData.timesInMS.Length)
            {
                return deltaSector;
            }

            // For sector 1, the start slot may hold 0 as the lap begins, so the positive-start
            // check applies only to later sectors.
            if (sIndex != 0)
            {
                if (driversDictionary[driverID].lapsData[0][sectorStartIndex[sIndex]] <= 0 || personalBestSectorsData[sIndex].sectorData.timesInMS[startIdx] <= 0)
                {
                    return deltaSector;
                }
            }

            // Time spent in the sector so far is the trace time now minus the trace time at the
            // sector start.
            var driverTime = driversDictionary[driverID].lapsData[0][endIndex] - driversDictionary[driverID].lapsData[0][sectorStartIndex[sIndex]];

            if (driverTime < 0)
            {
                return deltaSector;
            }

            var referenceTime = personalBestSectorsData[sIndex].sectorData.timesInMS[endIdx] - personalBestSectorsData[sIndex].sectorData.timesInMS[startIdx];

            if (referenceTime < 0)
            {
                return deltaSector;
            }
            // The result is flagged invalid when the player's stored sector time is invalid.
            deltaSector = new CustomTimes(driverTime - referenceTime, driversDictionary[driverID].laps[0].sectors[sIndex].inValid, 3, true);

            return deltaSector;
        }

        /// <summary>
        /// Works like GetDeltaSectorPB but compares against a whole-lap trace from
        /// driversDictionary. Both traces are read at the same absolute slots. Returns null for an
        /// unsupported reference key or when any trace, slot or time is missing or negative.
        /// </summary>
        private static CustomTimes? GetDeltaSector(int driverID, int sector, int endIndex, KeyShort deltaToType)
        {
            CustomTimes? deltaSector = null;

            // Only the four lap reference keys are accepted. Any other key returns null at once.
            switch (deltaToType)
            {
                case KeyShort.LastLpt:
                case KeyShort.BestLpt:
                case KeyShort.ClassBestLaptime:
                case KeyShort.SBlpt:
                    break;
                default:
                    return deltaSector;
            }

            int sIndex = sector - 1;

            if (sIndex < 0 || sIndex >= sectorStartIndex.Length)
            {
                return deltaSector;
            }

            // No sector delta is possible until a sector start slot earlier than the current slot
            // has been recorded.
            if (sectorStartIndex[sIndex] < 0 || sectorStartIndex[sIndex] >= endIndex)
            {
                return deltaSector;
            }

            if (!driversDictionary.ContainsKey(driverID))
            {
                return deltaSector;
            }

            if (driversDictionary[driverID].laps[0].sectors == null)
            {
                return deltaSector;
            }
            if (driversDictionary[driverID].laps[0].sectors.Length < sIndex)
            {
                return deltaSector;
            }
            if (driversDictionary[driverID].laps[0].sectors[sIndex].totalTimeInMS <= 0)
            {
                return deltaSector;
            }
            if (driversDictionary[driverID].lapsData == null)
            {
                return deltaSector;
            }
            if (driversDictionary[driverID].lapsData.Count < 1)
            {
                return deltaSector;
            }
            if (driversDictionary[driverID].lapsData[0] == null)
            {
                return deltaSector;
            }

            int[] compareTimes;
            switch (deltaToType)
            {
                case KeyShort.LastLpt:
                    if (driversDictionary[driverID].laps.Count < 2)
                    {
                        return deltaSector;
                    }
                    // The last lap's trace is read at the index laps.Count - 1. At least two laps
                    // are needed before there is one to compare with.
                    compareTimes = driversDictionary[driverID].lapsData[driversDictionary[driverID].laps.Count - 1];
                    break;
                case KeyShort.BestLpt:
                    // The reference for the driver's own best is the lap with the best time in
                    // this sector, not the best lap overall.
                    int bestLapNum = GetBestSectorLapNum(driverID, sector);
                    if (bestLapNum < 0)
                    {
                        return deltaSector;
                    }
                    compareTimes = driversDictionary[driverID].lapsData[bestLapNum];
                    break;
                case KeyShort.ClassBestLaptime:
                    // The class and session references may belong to another driver. If that
                    // driver is missing, the lookup failure is logged and null is returned.
                    SessionBestObject classBestObject = GetClassBestSectorObject(sector, driversDictionary[driverID].carClassName);
                    if (classBestObject == null)
                    {
                        return deltaSector;
                    }
                    if (!driversDictionary.ContainsKey(classBestObject.driverID))
                    {
                        AddKeyNotFount("driversDictionary", classBestObject.driverID.ToString() + "] @ 2833");
                        return deltaSector;
                    }
                    compareTimes = driversDictionary[classBestObject.driverID].lapsData[classBestObject.lapNum];
                    break;
                case KeyShort.SBlpt:
                    SessionBestObject sessionBestObject = GetSessionBestSectorObject(sector);
                    if (sessionBestObject == null)
                    {
                        return deltaSector;
                    }
                    if (!driversDictionary.ContainsKey(sessionBestObject.driverID))
                    {
                        AddKeyNotFount("driversDictionary", sessionBestObject.driverID.ToString() + "] @ 2851");
                        return deltaSector;
                    }
                    compareTimes = driversDictionary[sessionBestObject.driverID].lapsData[sessionBestObject.lapNum];
                    break;
                default:
                    compareTimes = null;
                    break;
            }

            if (compareTimes == null)
            {
                return deltaSector;
            }

            // The reference trace must reach the current slot.
            if (endIndex >= compareTimes.Length)
            {
                return deltaSector;
            }

            if (sIndex != 0)
            {
                if (driversDictionary[driverID].lapsData[0][sectorStartIndex[sIndex]] <= 0 || compareTimes[sectorStartIndex[sIndex]] <= 0)
                {
                    return deltaSector;
                }
            }

            int driverTime = driversDictionary[driverID].lapsData[0][endIndex] - driversDictionary[driverID].lapsData[0][sectorStartIndex[sIndex]];

            if (driverTime < 0)
            {
                return deltaSector;
            }

            int referenceTime = compareTimes[endIndex] - compareTimes[sectorStartIndex[sIndex]];

            if (referenceTime < 0)
            {
                return deltaSector;
            }
            deltaSector = new CustomTimes(driverTime - referenceTime, driversDictionary[driverID].laps[0].sectors[sIndex].inValid, 3, true);

            return deltaSector;
        }

        /// <summary>
        /// Lap delta to the best lap in the car class at the same slot. Returns null without
        /// opponents' data, a class name, or a class best.
        /// </summary>
        private static CustomTimes? GetDeltaClassBest(CustomTimes lpTime, int idx, string carClass)
        {
            if (hasOpponentsData)
            {
                if (carClass == null || carClass == "")
                {
                    return null;
                }
                if (!classBestLapObjDictionary.ContainsKey(carClass))
                {
                    return null;
                }
                if (classBestLapObjDictionary[carClass].Count > 0)
                {
                    // If the class-best lap is also that driver's own best lap, GetDeltaBest does
                    // the comparison. Its result is never null; it is empty when data is missing.
                    // Otherwise the value in the holder's trace at the slot is subtracted
                    // directly.
                    if (GetBestLapNum(classBestLapObjDictionary[carClass][0].driverID) == classBestLapObjDictionary[carClass][0].lapNum)
                    {
                        return GetDeltaBest(classBestLapObjDictionary[carClass][0].driverID, lpTime, idx);
                    }
                    if (!driversDictionary.ContainsKey(classBestLapObjDictionary[carClass][0].driverID))
                    {
                        AddKeyNotFount("driversDictionary", classBestLapObjDictionary[carClass][0].driverID.ToString() + "] @ 2933");
                    }
                    else if (driversDictionary[classBestLapObjDictionary[carClass][0].driverID].lapsData.Count > classBestLapObjDictionary[carClass][0].lapNum && driversDictionary[classBestLapObjDictionary[carClass][0].driverID].lapsData[classBestLapObjDictionary[carClass][0].lapNum].Length > idx)
                    {
                        return new CustomTimes(lpTime.totalTimeInMS - driversDictionary[classBestLapObjDictionary[carClass][0].driverID].lapsData[classBestLapObjDictionary[carClass][0].lapNum][idx], lpTime.inValid, 3, true);
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Lap delta to the session's best lap at the same slot, using the same delegation as the
        /// class-best delta. If nothing can be compared it returns an empty time, not null.
        /// </summary>
        private static CustomTimes GetDeltaSessionBest(CustomTimes lpTime, int idx)
        {
            if (hasOpponentsData && sessionBestLapObj.Count > 0)
            {
                if (GetBestLapNum(sessionBestLapObj[0].driverID) == sessionBestLapObj[0].lapNum)
                {
                    return GetDeltaBest(sessionBestLapObj[0].driverID, lpTime, idx);
                }
                if (!driversDictionary.ContainsKey(sessionBestLapObj[0].driverID))
                {
                    AddKeyNotFount("driversDictionary", sessionBestLapObj[0].driverID.ToString() + "] @ 2960");
                }
                else if (driversDictionary[sessionBestLapObj[0].driverID].lapsData.Count > sessionBestLapObj[0].lapNum && driversDictionary[sessionBestLapObj[0].driverID].lapsData[sessionBestLapObj[0].lapNum].Length > idx)
                {
                    return new CustomTimes(lpTime.totalTimeInMS - driversDictionary[sessionBestLapObj[0].driverID].lapsData[sessionBestLapObj[0].lapNum][idx], lpTime.inValid, 3, true, TimeType.empty);
                }
            }
            return new CustomTimes(TimeType.empty, 3);
        }

        /// <summary>
        /// Lap delta to the driver's first entry in bestLapNums, read from that lap's trace at slot
        /// idx. It returns an empty time when the driver, the lap, the slot or a positive time at
        /// either end is missing. Slot 0 is never compared.
        /// </summary>
        private static CustomTimes GetDeltaBest(int driverID, CustomTimes lpTime, int idx)
        {
            if (!driversDictionary.ContainsKey(driverID))
            {
                return new CustomTimes(TimeType.empty, 3);
            }

            if (idx < 1)
            {
                return new CustomTimes(TimeType.empty, 3);
            }
            if (driversDictionary[driverID].bestLapNums.Count == 0)
            {
                return new CustomTimes(TimeType.empty, 3);
            }

            int lapNum = driversDictionary[driverID].bestLapNums[0];

            if (driversDictionary[driverID].lapsData.Count <= lapNum)
            {
                return new CustomTimes(TimeType.empty, 3);
            }

            if (driversDictionary[driverID].lapsData[lapNum] == null)
            {
                return new CustomTimes(TimeType.empty, 3);
            }

            if (driversDictionary[driverID].lapsData[lapNum].Length <= idx)
            {
                return new CustomTimes(TimeType.empty, 3);
            }

            if (driversDictionary[driverID].lapsData[lapNum][idx] <= 0 || lpTime.totalTimeInMS <= 0)
            {
                return new CustomTimes(TimeType.empty, 3);
            }
            else
            {
                return new CustomTimes(lpTime.totalTimeInMS - driversDictionary[driverID].lapsData[lapNum][idx], lpTime.inValid, 3, true, TimeType.empty);
            }
        }

        /// <summary>
        /// Lap delta to the trace at index laps.Count - 1, which needs at least two laps.
        /// </summary>
        private static CustomTimes GetDeltaLast(int driverID, CustomTimes lpTime, int idx)
        {
            if (!driversDictionary.ContainsKey(driverID))
            {
                return new CustomTimes(TimeType.empty, 3);
            }

            if (idx < 1)
            {
                return new CustomTimes(TimeType.empty, 3);
            }
            int lapNum = driversDictionary[driverID].laps.Count - 1;

            if (lapNum < 1)
            {
                return new CustomTimes(TimeType.empty, 3);
            }

            if (driversDictionary[driverID].lapsData[lapNum] == null)
            {
                return new CustomTimes(TimeType.empty, 3);
            }

            if (driversDictionary[driverID].lapsData[lapNum].Length <= idx)
            {
                return new CustomTimes(TimeType.empty, 3);
            }

            // When either time is not positive, this returns a zero delta that keeps the lap's
            // invalid flag, instead of an empty time.
            if (driversDictionary[driverID].lapsData[lapNum][idx] <= 0 || lpTime.totalTimeInMS <= 0)
            {
                return new CustomTimes(0, lpTime.inValid, 3, true);
            }
            else
            {
                return new CustomTimes(lpTime.totalTimeInMS - driversDictionary[driverID].lapsData[lapNum][idx], lpTime.inValid, 3, true, TimeType.empty);
            }
        }

        /// <summary>
        /// Lap delta to the stored personal-best trace at slot idx. It returns an empty time when
        /// that trace, the slot or a positive time at either end is missing.
        /// </summary>
        private static CustomTimes GetDeltaPersonalBest(CustomTimes lpTime, int idx)
        {

            if (idx < 1)
            {
                return new CustomTimes(TimeType.empty, 3);
            }

            if (personalBestData == null)
            {
                return new CustomTimes(TimeType.empty, 3);
            }


            if (personalBestData.timesInMS == null)
            {
                return new CustomTimes(TimeType.empty, 3);
            }
            if (personalBestData.timesInMS.Length <= idx)
            {
                return new CustomTimes(TimeType.empty, 3);
            }

            if (lpTime.totalTimeInMS <= 0 || personalBestData.timesInMS[idx] <= 0)
            {
                return new CustomTimes(TimeType.empty, 3);
            }
            else
            {
                return new CustomTimes(lpTime.totalTimeInMS - personalBestData.timesInMS[idx], lpTime.inValid, 3, true, TimeType.empty);
            }
        }

        /// <summary>
        /// Maps a delta to a display color. Invalid gives red, a gain (negative) gives green,
        /// exactly zero gives NONE, and a loss gives red.
        /// </summary>
        private static ColorStyleNamesDisplay GetDeltaColor(CustomTimes deltaTime)
        {
            if (deltaTime.inValid)
            {
                return ColorStyleNamesDisplay.NEGATIVE_RED;
            }
            if(deltaTime.totalTimeInMS < 0)
            {
                return ColorStyleNamesDisplay.POSITIVE_GREEN;
            }
            else if (deltaTime.totalTimeInMS == 0)
            {
                return ColorStyleNamesDisplay.NONE;
            }
            else if (deltaTime.totalTimeInMS > 0)
            {
                return ColorStyleNamesDisplay.NEGATIVE_RED;
            }
            else
            {
                return ColorStyleNamesDisplay.NORMAL_OFFWHITE;

            }
        }

        /// <summary>
        /// Chooses the current-lap color in this order: invalid gives red; a gain on the session
        /// best gives purple; a gain on the personal best gives blue; a gain on the driver's own
        /// best gives green; zero gives NONE; any other case gives off-white.
        /// </summary>
        private static ColorStyleNamesDisplay GetCurrentLapColor(CustomTimes DffBest, CustomTimes DffSB, int DffPB = 0)
        {
            if (DffSB.inValid || DffBest.inValid)
            {
                return ColorStyleNamesDisplay.NEGATIVE_RED;
            }
            if(DffSB.totalTimeInMS < 0)
            {
                return ColorStyleNamesDisplay.BESTOFALL_PURPLE;
            }
            if (DffPB < 0)
            {
                return ColorStyleNamesDisplay.PITLIMITER_BLUE;
            }
            if (DffBest.totalTimeInMS < 0)
            {
                return ColorStyleNamesDisplay.POSITIVE_GREEN;
            }
            else if (DffBest.totalTimeInMS == 0)
            {
                return ColorStyleNamesDisplay.NONE;
            }
            else if (DffBest.totalTimeInMS > 0)
            {
                return ColorStyleNamesDisplay.NORMAL_OFFWHITE;
            }
            else
            {
                return ColorStyleNamesDisplay.NORMAL_OFFWHITE;

            }
        }

        /// <summary>
        /// Colors one finished sector of a given lap in this order: invalid gives red; the
        /// session-best holder's lap gives purple; the player's personal-best lap for that sector
        /// gives blue; the driver's own best lap for that sector gives green; otherwise off-white.
        /// Sector numbers below 1 and negative lap numbers get off-white.
        /// </summary>
        private static ColorStyleNamesDisplay GetSectorColor(int driverID, int lapNumber, int sector)
        {
                if (sector < 1)
                {
                    return ColorStyleNamesDisplay.NORMAL_OFFWHITE;
                }
                if (lapNumber < 0)
                {
                    return ColorStyleNamesDisplay.NORMAL_OFFWHITE;
                }
                var sectorIndex = sector - 1;

                if(!driversDictionary.ContainsKey(driverID))
                {
                    AddKeyNotFount("driversDictionary", driverID.ToString() + "] @ 3138");
                    return ColorStyleNamesDisplay.NORMAL_OFFWHITE;
                }


            if (driversDictionary[driverID].laps[lapNumber].sectors[sectorIndex].inValid)
                {
                    return ColorStyleNamesDisplay.NEGATIVE_RED;
                }
                // Only the top entry of the session-best list for this sector is checked, and both
                // the driver and the lap must match.
                if (sessionBestSectorsObj[sectorIndex].Count > 0)
                {
                    if (sessionBestSectorsObj[sectorIndex][0].driverID == driverID && sessionBestSectorsObj[sectorIndex][0].lapNum == lapNumber)
                    {
                        return ColorStyleNamesDisplay.BESTOFALL_PURPLE;
                    }
                }

                if (playerID != null)
                {
                    if (playerID == driverID && personalBestSectorsLapNum[sectorIndex] == lapNumber)
                    {
                        return ColorStyleNamesDisplay.PITLIMITER_BLUE;
                    }
                }
                // A driver with no best lap recorded for this sector gets off-white.
                if (driversDictionary[driverID].bestSectorsLapNums[sectorIndex].Count < 1)
                {
                    return ColorStyleNamesDisplay.NORMAL_OFFWHITE;
                }
                int bestLapNum = driversDictionary[driverID].bestSectorsLapNums[sectorIndex][0];

                if (bestLapNum == lapNumber)
                {
                    return ColorStyleNamesDisplay.POSITIVE_GREEN;
                }

                // A best-lap number outside the driver's laps also gives green.
                if (bestLapNum > driversDictionary[driverID].laps.Count - 1 || bestLapNum < 0)
                {
                    return ColorStyleNamesDisplay.POSITIVE_GREEN;
                }

                int delta = driversDictionary[driverID].laps[lapNumber].sectors[sectorIndex].totalTimeInMS - driversDictionary[driverID].laps[bestLapNum].sectors[sectorIndex].totalTimeInMS;

                return ColorStyleNamesDisplay.NORMAL_OFFWHITE;
        }

    }
}
