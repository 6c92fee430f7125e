using QuavaVex.Services;
using QuavaVex.Services.SoftwareUpdate;
using Assets.Race_Hub_Scripts.Classes;
using Assets.Race_Hub_Scripts.Services.Helpers;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace Assets.Race_Hub_Scripts.Services.SimData
{
    /// <summary>
    /// All variables which are globally avaiable via index handling
    /// </summary>
    public static partial class GlobalSimData
    {

        //dictionary for all live values (complete data)
        private static ConcurrentDictionary<KeyShort, object> dataDictionary;
        //dictionary for all live values from HMI (if no game data available) could be used as backup, if value not existing at all (on initilization)
        private static ConcurrentDictionary<KeyShort, object> dataDictionaryDefault;
        //dictionary for all live value colors
        private static ConcurrentDictionary<KeyShort, ColorStyleNamesDisplay> colorDictionary;
        //dictionary for last changed timestamp of live values
        private static ConcurrentDictionary<KeyShort, DateTime> lastChangedDictionary;
        //dictionary for all live delta values
        private static ConcurrentDictionary<KeyShort, CustomTimes> deltaDictionary;

        //default colors for live values display
        private const ColorStyleNamesDisplay colNone = ColorStyleNamesDisplay.NONE;
        private const ColorStyleNamesDisplay colNeutral = ColorStyleNamesDisplay.NORMAL_OFFWHITE;
        private const ColorStyleNamesDisplay colSlow = ColorStyleNamesDisplay.NORMAL_OFFWHITE;
        private const ColorStyleNamesDisplay colVerySlow = ColorStyleNamesDisplay.NORMAL_OFFWHITE;
        private const ColorStyleNamesDisplay colFast = ColorStyleNamesDisplay.POSITIVE_GREEN;
        private const ColorStyleNamesDisplay colSessionBest = ColorStyleNamesDisplay.BESTOFALL_PURPLE;
        private const ColorStyleNamesDisplay colInvalid = ColorStyleNamesDisplay.NEGATIVE_RED;
        private const ColorStyleNamesDisplay colPersonalBest = ColorStyleNamesDisplay.PITLIMITER_BLUE;


        private const ColorStyleNamesDisplay deltaColSlow = ColorStyleNamesDisplay.NEGATIVE_RED;
        private const ColorStyleNamesDisplay deltaColVerySlow = ColorStyleNamesDisplay.NEGATIVE_RED;

        //dictionary for flags
        private static ConcurrentDictionary<FIA_Flags, bool> flagDictionary;
        //dictionary for leds
        private static ConcurrentDictionary<LED_EventNew, bool> ledDictionary;

        //dictionary of all drivers. key is the internal simID of the driver. (for opponents this is a arbitary ID as it's not importend, only the enteties itselfs are important)
        private static ConcurrentDictionary<int, DriverRH> driversDictionary;
        private static ConcurrentDictionary<int, DriverRH> driversDictionaryDefault;

        //ID of the local player within the driversDictionary. Is set to null, if not existend.
        private static int? playerID;

        //Time in ms from start of first sector until start point was crossed. used for averageLapTimeinMS calculation;
        private static int timeAtFirstLapStartinMS;
        //a rough estimate of the average lap time in ms of the player.
        private static int averageLapTimeinMS;
        //estimation of remaining player laps. can calculate from averageLapTimeinMS. -1 if not calculatable.
        private static int remainingLaps;
        /// <summary>
        /// amount of total laps. will be -1 if there is race lenght limit (time based)
        /// </summary>
        private static int totalLaps;

        //display/output unit for speed values
        private static Unit_Speed speedUnit = Unit_Speed.KPH;
        //display/output unit for temperature values
        private static Unit_Temperature temperatureUnit = Unit_Temperature.Celsius;
        //display/output unit for pressure values
        private static Unit_Pressure pressureUnit = Unit_Pressure.Unknown;
        //display/output unti for fuel values
        private static Unit_Fuel fuelDisplayUnit = Unit_Fuel.Liters;
        //fuel weight per liter
        private static double fuelWeightperLiter = 0.75;
        //fuel weight per gallon
        private static double fuelWeightperGallon = 2.839058838;
        //temporary variable for conversion
        private static Unit_Fuel originalFuelUnit = Unit_Fuel.Unknown;

        //flag if the game provides opponents data at all
        private static bool hasOpponentsData;
        //ammount of sectors within the track (could be 0 for "one point sector" meaning start/finish is the only sector and only point available",
        //but for easier handling even in that case it will be one sector, which count from sector_start to sector_start).
        private static int sectorCount;
        //list of indices within cars run for the start of the sector. Is [0] initially if track outline is unknown of first is completly unknown
        private static int[] sectorStartIndex;

        //max gear of the player (current session). used for possible display scaling.
        private static int currentGear;
        private static int currentMaxGear;
        private static double currentMaxRPM;
        private static bool pushMaxRpm;
        private static double currentMaxSpeed;

        //The overall position dictionary. key is the position, value is the drivers id.
        private static ConcurrentDictionary<int, int> overallPosDictionary;
        //The class position dictionary. key is the class, the value is a position dictionary for that class (for every class) (position->driverID)
        private static ConcurrentDictionary<string, ConcurrentDictionary<int, int>> classPosDictionary;
        private static ConcurrentDictionary<string, List<SessionBestObject>> classBestLapObjDictionary;
        private static ConcurrentDictionary<string, List<SessionBestObject>[]> classBestSectorsObjDictionary;

        //time and the driver (driver string -1 if nobody is the owner)
        private static List<SessionBestObject> sessionBestLapObj;
        //index is the sector, time and the driver (driver string -1 if nobody is the owner)
        private static List<SessionBestObject>[] sessionBestSectorsObj;

        /// <summary>
        /// index of lap number with best lap time
        /// can be -1 for unset or invalid, in that case personalBestLap is not valid as well
        /// </summary>
        private static int personalBestLapNum = -1;
        private static Lap personalBestLap;      //use sectorTimingsPerRaceLap[personalBestLapNum];

        /// <summary>
        /// index of lap number of best lap per sector
        /// can be -1 for unset or invalid, in that case personalBestSectors is not valid as well
        /// </summary>
        private static int[] personalBestSectorsLapNum;
        private static CustomTimes[] personalBestSectors;        //use sectorTimingsPerRaceLap[personalBestSectorsLapNum[sectorID]].time[sectorID];

        //SecConverted
        private static PersonalBestData.PB_SectorDataObject[] personalBestSectorsData;
        private static PersonalBestData.DataObjectNoHeader personalBestData;    // -> only Lap from here

        //distance since last lap used app start, to track starts in kilometer to get calculate (aprox) fuel per km
        private static double fuelCalculationStart;
        //current fuel at start of first lap after initilization
        private static double fuelAtStart;
        //average fuel consumation per lap
        private static double fuelConsumAverage;
        //fuel left at last calculation
        private static double lastFuelleft;

        //max fuel from last reset
        private static double fuelMax;

        private static double fuelTargetPerlap;

        //race length targets
        private static RaceLength raceLength;

        //car data path used everywhere for all min/max speeds etc
        private static string carDataPath;
        //telemetry path everywhere used for saving/loading stuff
        private static string telemetryPath;

        //current profile
        private static string profile = "profile_1";

        //current directory (buffer for isDirty check)
        private static string dirPathLocal;

        //current formNAme (buffer for isDirty check)
        private static string formNameLocal;

        //current carID (buffer for isDirty check)
        private static string carIDLocal;

        //current trackID (buffer for isDirty check)
        private static string trackIDLocal;

        //current sessionType (buffer for isDirty check)
        private static string sessionTypeLocal;

        //current subFolders (buffer for isDirty check)
        private static string subFoldersLocal;



        /// <summary>
        /// Reset to 0 on every Clear.
        /// </summary>
        public static int catchCount;

        /// <summary>
        /// Holds the count, which had, the highest number of interpolation lapse, to reduce log file amount, to prevent crashes.
        /// </summary>
        public static int HighestInterPolatingAtOnce = 0;

        /// <summary>
        /// current SimID, used for detection a change of the Sim, what will delete all key not found exceptions logged up to now.
        /// </summary>
        private static Sim_ID simID = Sim_ID.None;

        /// <summary>
        /// Holds all keys, whoch where not found, in any dictionary.
        /// Key = dictionary name
        /// Value = Dictionary
        /// SubKey = key id in dictionary
        /// subValue = count
        /// Used for developing and bug fixing, to find always the last occured error in game.
        /// </summary>
        private static Dictionary<string, Dictionary<string, int>> keyNotFoundDictionary = new Dictionary<string, Dictionary<string, int>>();

        /// <summary>
        /// Returns the current state of the dataChangedDict and will clear this object after reading the values.
        /// </summary>
        private static ConcurrentDictionary<Enum, object> dataChangedDict = new ConcurrentDictionary<Enum, object>();

        #region General


        /// <summary>
        /// Sets the Sim ID
        /// </summary>
        /// <param name="sim_ID"></param>
        public static void SetSimID(Sim_ID sim_ID)
        {
            // The sim ID labels the key not found log in WriteKeyNotFoundToLog; a change of sim
            // writes and clears the entries gathered under the old one.
            if (sim_ID != simID)
            {
                WriteKeyNotFoundToLog();
            }
            simID = sim_ID;
        }

        /// <summary>
        /// Adds a missing key to the keyNotFoundDictionary. Outputs all entified to the log file
        /// </summary>
        /// <param name="dictName"></param>
        /// <param name="keyName"></param>
        public static void AddKeyNotFount(string dictName, string keyIdName)
        {
            // The first miss for a key is logged at once; repeats only increase its count so the
            // log is not flooded every frame.
            if (!keyNotFoundDictionary.ContainsKey(dictName))
            {
                Dictionary<string, int> newDict = new Dictionary<string, int>();
                newDict.Add(keyIdName, 1);
                keyNotFoundDictionary.Add(dictName, newDict);
                ErrorInformer.AddErrorMessage(dictName + "[" + keyIdName);
            }
            else
            {
                if (!keyNotFoundDictionary[dictName].ContainsKey(keyIdName))
                {
                    keyNotFoundDictionary[dictName].Add(keyIdName, 1);
                    ErrorInformer.AddErrorMessage(dictName + "[" + keyIdName);
                }
                else
                {
                    // The count keeps growing until WriteKeyNotFoundToLog resets the table; int
                    // overflow would wrap after about two billion misses.
                    keyNotFoundDictionary[dictName][keyIdName] = keyNotFoundDictionary[dictName][keyIdName] + 1;
                }
            }
        }
        public static void WriteKeyNotFoundToLog()
        {
            // An empty table writes nothing, but the reset below always runs.
            if (keyNotFoundDictionary.Count > 0)
            {
                ErrorInformer.AddErrorMessage("Sim_ID: " + simID.ToString() + " keyNotFound:");
                foreach (string dictName in keyNotFoundDictionary.Keys)
                {
                    foreach (string keyIdName in keyNotFoundDictionary[dictName].Keys)
                    {
                        int count = keyNotFoundDictionary[dictName][keyIdName];
                        ErrorInformer.AddErrorMessage(dictName + "[" + keyIdName + " " + count.ToString() + "x");
                    }
                }
            }

            // After writing, the table and the sim ID are reset so the next sim starts with an
            // empty error list.
            keyNotFoundDictionary = new Dictionary<string, Dictionary<string, int>>();
            simID = Sim_ID.None;
        }

        /// <summary>
        /// Initializes all global variables with one sector and without opponents data
        /// </summary>
        static GlobalSimData()
        {
            // The static constructor runs Clear with one sector and no opponents, so every
            // dictionary and array exists before any accessor is called; without it the getters
            // that index driversDictionary or dataDictionary directly would throw on first use.
            Clear(1, false);
        }

        /// <summary>
        /// Clear all global variables for a new session
        /// </summary>
        /// <param name="numberOfSectors"></param>
        public static void Clear(int numberOfSectors, bool hasDataFromOtherCars, int[] indexSectorStart = null)
        {
            hasOpponentsData = hasDataFromOtherCars;
            sectorCount = numberOfSectors;
            // Zero or negative sector counts are forced to one, so every array sized by
            // sectorCount below has at least one slot and index 0 is always valid.
            if (sectorCount <= 0)
            {
                sectorCount = 1;
            }
            // A caller-supplied start index array is taken as is; its length is not checked
            // against sectorCount, so callers must pass one entry per sector.
            if (indexSectorStart != null)
            {
                sectorStartIndex = indexSectorStart;
            }
            else
            {
                // Without known sector starts only sector 0 gets index 0; the rest stay -1 as
                // "unknown". Example: three sectors give [0, -1, -1].
                sectorStartIndex = new int[sectorCount];
                sectorStartIndex[0] = 0;
                for (int i = 1; i < sectorStartIndex.Length; i++)
                {
                    sectorStartIndex[i] = -1;
                }
            }
            catchCount = 0;
            // dataChangedDict is cleared in place rather than replaced, unlike the dictionaries
            // below, so any holder of its reference keeps seeing the same object.
            dataChangedDict.Clear();
            driversDictionary = new ConcurrentDictionary<int, DriverRH>();
            dataDictionary = new ConcurrentDictionary<KeyShort, object>();
            colorDictionary = new ConcurrentDictionary<KeyShort, ColorStyleNamesDisplay>();
            lastChangedDictionary = new ConcurrentDictionary<KeyShort, DateTime>();
            deltaDictionary = new ConcurrentDictionary<KeyShort, CustomTimes>();
            overallPosDictionary = new ConcurrentDictionary<int, int>();
            classPosDictionary = new ConcurrentDictionary<string, ConcurrentDictionary<int, int>>();
            classBestLapObjDictionary = new ConcurrentDictionary<string, List<SessionBestObject>>();
            classBestSectorsObjDictionary = new ConcurrentDictionary<string, List<SessionBestObject>[]>();
            flagDictionary = new ConcurrentDictionary<FIA_Flags, bool>();
            ledDictionary = new ConcurrentDictionary<LED_EventNew, bool>();
            sessionBestLapObj = new List<SessionBestObject>();
            sessionBestSectorsObj = new List<SessionBestObject>[sectorCount];

            // The default driver table always holds one driver under ID 0;
            // GetValue_Drivers_InfoDict reads driversDictionaryDefault[0] whenever not connected,
            // so removing this entry would make that lookup throw.
            driversDictionaryDefault = new ConcurrentDictionary<int, DriverRH>();
            DriverRH driverDefault = new DriverRH(0, 0, 0, false, PersonalBestData.Unit.meters, 5);
            driversDictionaryDefault.TryAdd(0, driverDefault);
            dataDictionaryDefault = new ConcurrentDictionary<KeyShort, object>();

            // Defaults must be set after dataDictionaryDefault is recreated just above, otherwise
            // they would be written into the discarded dictionary.
            SetDefaultDictionaryValues();

            // SectorCount is pushed both into the live store and into the change set so that
            // listeners learn about the new sector layout after a reset.
            AddorUpdate_DataDictionary(KeyShort.SectorCount, sectorCount);
            dataChangedDict[KeyShort.SectorCount] = sectorCount;

            for (int i = 0; i < sessionBestSectorsObj.Length; i++)
            {
                sessionBestSectorsObj[i] = new List<SessionBestObject>();
            }

            // SBlpt and ClassBestLaptime are followed in KeyShort by one key per sector, so
            // incrementing the enum steps through the sector keys. Example: with three sectors the
            // loop fills SBlpt+1 to SBlpt+3 and ClassBestLaptime+1 to ClassBestLaptime+3;
            // reordering KeyShort would break this.
            KeyShort bestLap;
            KeyShort classBestLap = KeyShort.ClassBestLaptime;
            if (hasOpponentsData == true)
            {
                //init with default (empty) values
                bestLap = KeyShort.SBlpt;
                dataDictionary[KeyShort.ClassBestLaptime] = new CustomTimes();
                dataDictionary[bestLap] = new CustomTimes();
                dataDictionaryDefault[bestLap] = new CustomTimes();
                for (int i = 0; i < sectorCount; i++)
                {
                    bestLap++;
                    dataDictionary[bestLap] = new CustomTimes();
                    dataDictionaryDefault[bestLap] = new CustomTimes();
                    classBestLap++;
                    dataDictionary[classBestLap] = new CustomTimes();
                }
            }
            // -1 marks no personal best lap yet; personalBestLap is then only an empty placeholder
            // sized to the sector count.
            personalBestLapNum = -1;
            personalBestLap = new Lap(sectorCount); //empty default
            personalBestSectorsLapNum = new int[sectorCount];
            // Every sector starts with -1, meaning no lap owns a best time for that sector yet.
            for (int i = 0; i < personalBestSectorsLapNum.Length; i++)
            {
                personalBestSectorsLapNum[i] = -1;
            }
            personalBestSectors = new CustomTimes[sectorCount];
            personalBestSectorsData = new PersonalBestData.PB_SectorDataObject[sectorCount];
            personalBestData = null;
            raceLength = new RaceLength();

            // A hard reset clears the fuel values; it must run before any fuel based data is read
            // for the new session.
            ResetFuel(true); //hard reset of fuel values

            playerID = null;
            currentGear = 0;
            // Max gear starts at 1 and max RPM at 500 instead of 0, presumably so display scaling
            // has a nonzero range before real values arrive.
            currentMaxGear = 1;
            AddorUpdate_DataDictionary(KeyShort.MaxGear, currentMaxGear);
            AddorUpdate_DataDictionaryDefault(KeyShort.MaxGear, currentMaxGear);
            currentMaxRPM = 500;
            dataDictionary[KeyShort.RpmMax] = currentMaxRPM;
            // pushMaxRpm is raised so the initial RpmMax value is passed on.
            pushMaxRpm = true;
            currentMaxSpeed = 180;

            timeAtFirstLapStartinMS = -1;
            averageLapTimeinMS = 0;
            remainingLaps = -1;

            // Units are stored as strings in both the live and the default store so displays show
            // a unit even without a game connection.
            AddorUpdate_DataDictionary(KeyShort.Unit_SPD, speedUnit.ToString());
            AddorUpdate_DataDictionaryDefault(KeyShort.Unit_SPD, speedUnit.ToString());
            AddorUpdate_DataDictionary(KeyShort.Unit_Temp, temperatureUnit.ToString());
            AddorUpdate_DataDictionaryDefault(KeyShort.Unit_Temp, temperatureUnit.ToString());
            fuelWeightperLiter = 0.75d;
            fuelWeightperGallon = 2.839058838d;
            originalFuelUnit = Unit_Fuel.Unknown;
            AddorUpdate_DataDictionary(KeyShort.Unit_Fuel, fuelDisplayUnit.ToString());
            AddorUpdate_DataDictionaryDefault(KeyShort.Unit_Fuel, fuelDisplayUnit.ToString());

            // Only flags the running sim reports as available are seeded with false;
            // AddorUpdate_FlagDictionary records a change only for keys already present, so
            // seeding here means later switches to true are recorded in dataChangedDict.
            Dictionary<FIA_Flags, TemporaryObjects.availableNew> flagDict = GlobalData.GetFlagDictionary(GlobalData.SimRunning);
            if (flagDict != null)
            {
                foreach (FIA_Flags flag in flagDict.Keys)
                {
                    if(flagDict[flag] == TemporaryObjects.availableNew.On)
                    {
                        AddorUpdate_FlagDictionary(flag, false);
                    }
                }
            }
            // Same seeding for LEDs: only available LEDs start as false so that their first switch
            // to true counts as a change.
            Dictionary<LED_EventNew, TemporaryObjects.availableNew> ledDict = GlobalData.GetLEDDictionary(GlobalData.SimRunning);
            if (ledDict != null)
            {
                foreach (LED_EventNew led in ledDict.Keys)
                {
                    if (ledDict[led] == TemporaryObjects.availableNew.On)
                    {
                        AddorUpdate_LedDictionary(led, false);
                    }
                }
            }
        }

        /// <summary>
        /// Sets some dictionary values directly because they must be available for profile definitons. always to default (all to 0)
        /// </summary>
        private static void SetDefaultDictionaryValues()
        {
            // RPM and RPM_Bar have default objects so profile definitions can bind to them when no
            // game data is present.
            dataDictionaryDefault[KeyShort.RPM]     = new CustomDouble();
            dataDictionaryDefault[KeyShort.RPM_Bar] = new CustomDouble();
        }


        public static string GetTelemetryPath()
        {
            // The path is built once on first call and cached; null and empty both count as not
            // yet built.
            if (telemetryPath == "" || telemetryPath == null)
            {
                telemetryPath = Helpers.Misc.AddDirSlash(SoftwareUpdateService.GetWinUserDataPath()) + "Telemetry\\";
            }
            return telemetryPath;
        }

        public static string GetCarDataPath()
        {
            if (carDataPath == "" || carDataPath == null)
            {
                // Unlike the telemetry path, no directory slash is added here, so
                // GetWinUserDataPath must already end with a separator.
                carDataPath = SoftwareUpdateService.GetWinUserDataPath() + "Common Data\\CarData\\";
            }
            return carDataPath;
        }

        /// <summary>
        /// Returns the current player ID (drinverID)
        /// </summary>
        /// <returns></returns>
        public static int? GetPlayerID()
        {
            return playerID;
        }

        /// <summary>
        /// Sets the player ID (driverID)
        /// </summary>
        /// <param name="ID"></param>
        public static void SetPlayerID(int ID)
        {
            playerID = ID;
        }

        /// <summary>
        /// returns the sector count
        /// </summary>
        /// <returns></returns>
        public static int GetSectorCount()
        {
            return sectorCount;
        }

        /// <summary>
        /// Returns the count of pos (residing me sure) aka number of cars
        /// </summary>
        /// <returns></returns>
        public static int GetPosCount()
        {
            // A null position table is replaced by an empty one, so the count is 0 rather than an
            // exception.
            if (overallPosDictionary == null)
            {
                overallPosDictionary = new ConcurrentDictionary<int, int>();
            }
            return overallPosDictionary.Count;
        }

        /// <summary>
        /// Returns the driver id of the car, which is on an specific position (0 based pos)
        /// </summary>
        /// <param name="pos"></param>
        /// <returns></returns>
        public static int? GetDriverByPos(int PosOneBased)
        {
            if (overallPosDictionary == null)
            {
                overallPosDictionary = new ConcurrentDictionary<int, int>();
            }
            // Positions are one based keys; a missing position gives null rather than a driver ID.
            if (overallPosDictionary.ContainsKey(PosOneBased))
            {
                return overallPosDictionary[PosOneBased];
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Returns the overall position of the car with the drivers Id (opponents or player)
        /// </summary>
        /// <param name="driverId"></param>
        /// <returns></returns>
        public static int? GetPosByDriverId(int driverId)
        {
            // This is a linear scan over all positions; if a driver appears under several
            // positions, the first one found by the enumeration is returned, and that order is not
            // defined.
            if (overallPosDictionary == null)
            {
                return null;
            }
            foreach (KeyValuePair<int, int> kvp in overallPosDictionary)
            {
                if (kvp.Value == driverId)
                {
                    return kvp.Key;
                }
            }
            return null;
        }


        #endregion

        #region Data Dictionary General
        /// <summary>
        /// Adds or Updates the live values dictionary, via key from KeyShort
        /// </summary>
        /// <param name="key"></param>
        /// <param name="val"></param>
        public static bool AddorUpdate_DataDictionary(KeyShort key, object val)
        {
            if (val == null)
            {
                return false;
            }
            // Minvalue and Maxvalue are exclusive sentinels; only keys strictly between them are
            // stored.
            if (key <= KeyShort.Minvalue || key >= KeyShort.Maxvalue)
            {
                return false;
            }
            // Keys in the driver reserved range belong to per driver data and are rejected for the
            // global store.
            if (key >= KeyShort._Drivers_Reserved_Start && key <= KeyShort._Drivers_Reserved_End)
            {
                return false;
            }
            // The indexer overwrites without changing lastChangedDictionary or colorDictionary;
            // those are maintained elsewhere.
            dataDictionary[key] = val;
            return true;
        }

        /// <summary>
        /// Adds or Updates the default live values dictionary, via key from KeyShort
        /// </summary>
        /// <param name="key"></param>
        /// <param name="val"></param>
        public static bool AddorUpdate_DataDictionaryDefault(KeyShort key, object val)
        {
            if (val == null)
            {
                return false;
            }
            if (key <= KeyShort.Minvalue || key >= KeyShort.Maxvalue)
            {
                return false;
            }
            if (key >= KeyShort._Drivers_Reserved_Start && key <= KeyShort._Drivers_Reserved_End)
            {
                return false;
            }
            dataDictionaryDefault[key] = val;
            return true;
        }

        /// <summary>
        /// Returns the value of the live dictionary from KeyShort key
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public static Object GetValue_DataDictionary(KeyShort key)
        {
            if (key <= KeyShort.Minvalue || key >= KeyShort.Maxvalue)
            {
                return null;
            }
            Object value;
            // When connected, only live data counts; a missing key gives null even if a default
            // exists.
            if (GlobalData.ConnectionInfo == ConnectionState.Connected)
            {
                if (dataDictionary.TryGetValue(key, out value))
                {
                    return value;
                }
            }
            else
            {
                // While disconnected, a non-null default wins and live data is only the fallback,
                // so stale live values show up only for keys without defaults.
                if (dataDictionaryDefault.TryGetValue(key, out value) && value != null)
                {
                    return value;
                }
                else if (dataDictionary.TryGetValue(key, out value))
                {
                    return value;
                }
            }
            return null;
        }

        #endregion Data Dictionary General

        #region Flags

        /// <summary>
        /// Adds or updates the flag dictionary
        /// </summary>
        /// <param name="key"></param>
        /// <param name="val"></param>
        public static bool AddorUpdate_FlagDictionary(FIA_Flags key, bool val)
        {
            // Flag keys at or below 0 and at or above Maxvalue are rejected, so 0 can never be
            // used as a flag.
            if (key <= 0 || key >= FIA_Flags.Maxvalue)
            {
                return false;
            }
            // A change is recorded only when the key already existed with a different value; the
            // first insertion of a key is never reported as a change.
            if (flagDictionary.ContainsKey(key))
            {
                if (flagDictionary[key] != val)
                {
                    dataChangedDict[key] = val;
                }
            }
            flagDictionary[key] = val;
            return true;
        }

        /// <summary>
        /// returns the flag value from flag dictionary
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public static bool GetValue_FlagDictionary(FIA_Flags key)
        {
            if (key <= 0 || key >= FIA_Flags.Maxvalue)
            {
                return false;
            }
            bool value;
            if (GlobalData.ConnectionInfo == ConnectionState.Connected)
            {
                // An unknown flag leaves value at its default false.
                flagDictionary.TryGetValue(key, out value);
            }
            else
            {
                //Check if valid on default Profile/default Check in flag processing part
                value = false;
            }

            return value;
        }

        #endregion Flags

        #region LEDs

        /// <summary>
        /// Adds or updates the LED dictionary
        /// </summary>
        /// <param name="key"></param>
        /// <param name="val"></param>
        public static bool AddorUpdate_LedDictionary(LED_EventNew key, bool val)
        {
            if (key <= LED_EventNew.Minvalue || key >= LED_EventNew.Maxvalue)
            {
                return false;
            }
            // As with flags, only a real value change on an existing key lands in dataChangedDict.
            if (ledDictionary.ContainsKey(key))
            {
                if (ledDictionary[key] != val)
                {
                    dataChangedDict[key] = val;
                }
            }
            ledDictionary[key] = val;
            return true;
        }

        /// <summary>
        /// Returns the LED value of the LED dictionary
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public static bool GetValue_LedDictionary(LED_EventNew key)
        {
            if (key <= LED_EventNew.Minvalue || key >= LED_EventNew.Maxvalue)
            {
                return false;
            }
            bool value;
            if (GlobalData.ConnectionInfo == ConnectionState.Connected)
            {
                ledDictionary.TryGetValue(key, out value);
            }
            else
            {
                // While disconnected every LED reads as off.
                return false;
            }
            return value;
        }

        #endregion LEDs

        #region Heatmap Colors

        /// <summary>
        /// Adds a new entry to the heatmap dictionary
        /// </summary>
        /// <param name="key"></param>
        /// <param name="val"></param>
        public static bool AddorUpdate_ColorDictionary(KeyShort key, DynamicColors val)
        {
            if (val <= DynamicColors.Minvalue || val >= DynamicColors.Maxvalue)
            {
                return false;
            }
            if (key <= KeyShort.Minvalue || key >= KeyShort.Maxvalue)
            {
                return false;
            }
            if (key >= KeyShort._Drivers_Reserved_Start && key <= KeyShort._Drivers_Reserved_End)
            {
                return false;
            }
            ColorStyleNamesDisplay colStyleName;
            // DynamicColors do not map one to one onto display styles: Yellow and Red show off
            // white, Orange shows red, and unknown values fall back to off white.
            switch (val)
            {
                case DynamicColors.White:
                    colStyleName = ColorStyleNamesDisplay.NORMAL_OFFWHITE;
                    break;
                case DynamicColors.Purple:
                    colStyleName = ColorStyleNamesDisplay.BESTOFALL_PURPLE;
                    break;
                case DynamicColors.Blue:
                    colStyleName = ColorStyleNamesDisplay.PITLIMITER_BLUE;
                    break;
                case DynamicColors.Green:
                    colStyleName = ColorStyleNamesDisplay.POSITIVE_GREEN;
                    break;
                case DynamicColors.Yellow:
                    colStyleName = ColorStyleNamesDisplay.NORMAL_OFFWHITE;
                    break;
                case DynamicColors.Red:
                    colStyleName = ColorStyleNamesDisplay.NORMAL_OFFWHITE;
                    break;
                case DynamicColors.Orange:
                    colStyleName = ColorStyleNamesDisplay.NEGATIVE_RED;
                    break;
                default:
                    colStyleName = ColorStyleNamesDisplay.NORMAL_OFFWHITE;
                    break;
            }
            colorDictionary[key] = colStyleName;
            return true;
        }

        public static ColorStyleNamesDisplay GetValue_ColorDictionary(KeyShort key)
        {
            if (key <= KeyShort.Minvalue || key >= KeyShort.Maxvalue)
            {
                return ColorStyleNamesDisplay.NONE;
            }
            if (key >= KeyShort._Drivers_Reserved_Start && key <= KeyShort._Drivers_Reserved_End)
            {
                return ColorStyleNamesDisplay.NONE;
            }

            // Keys without a stored colour give NONE, the same as rejected keys, so callers cannot
            // tell the two apart.
            if (colorDictionary.TryGetValue(key, out ColorStyleNamesDisplay value))
            {
                return value;
            }
            else
            {
                return ColorStyleNamesDisplay.NONE;
            }
        }
        #endregion Heatmap Colors

        #region LastChanged
        /// <summary>
        /// Returns the timestamp of the last change of a live value based in KeyShort
        /// </summary>
        /// <param name="val"></param>
        /// <returns>timestamp of last change</returns>
        public static DateTime? GetValue_LastChangedDictionary(KeyShort key)
        {
            if (key <= KeyShort.Minvalue || key >= KeyShort.Maxvalue)
            {
                return null;
            }
            if (key >= KeyShort._Drivers_Reserved_Start && key <= KeyShort._Drivers_Reserved_End)
            {
                return null;
            }

            if (lastChangedDictionary.TryGetValue(key, out DateTime value))
            {
                return value;
            }
            else
            {
                return null;
            }
        }
        #endregion LastChanged


        #region Delta Dictionary General

        /// <summary>
        /// Adds or Updates the delta dictionary
        /// </summary>
        /// <param name="key"></param>
        /// <param name="val"></param>
        public static bool AddorUpdate_DeltaDictionary(KeyShort key, CustomTimes val)
        {
            if (key <= KeyShort.Minvalue || key >= KeyShort.Maxvalue)
            {
                return false;
            }
            if (key >= KeyShort._Drivers_Reserved_Start && key <= KeyShort._Drivers_Reserved_End)
            {
                return false;
            }

            // A null CustomTimes is not rejected here, unlike AddorUpdate_DataDictionary which
            // refuses null values.
            deltaDictionary[key] = val;
            return true;
        }

        /// <summary>
        /// Returns the delta value from delta dictionary
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public static CustomTimes? GetValue_DeltaDictionary(KeyShort key)
        {
            if (key <= KeyShort.Minvalue || key >= KeyShort.Maxvalue)
            {
                return null;
            }
            if (key >= KeyShort._Drivers_Reserved_Start && key <= KeyShort._Drivers_Reserved_End)
            {
                return null;
            }

            if (deltaDictionary.TryGetValue(key, out CustomTimes value))
            {
                return value;
            }
            else
            {
                return null;
            }
        }
        #endregion Delta Dictionary

        #region Driver

        #region Driver General
        /// <summary>
        /// Returns the driver object specified by driverID
        /// </summary>
        /// <param name="driverID"></param>
        /// <returns></returns>
        public static DriverRH GetDriver(int driverID)
        {
            // Unlike most driver getters below, a missing driver here is not logged to
            // keyNotFoundDictionary.
            if (!driversDictionary.ContainsKey(driverID))
            {
                return null;
            }
            return driversDictionary[driverID];
        }

        /// <summary>
        /// Adds a new driver. driverID is the "simID" of the driver
        /// </summary>
        /// <param name="driverID"></param>
        public static void AddDriver(int driverID, int lapsCompleted, double trackLength, string carClass)
        {
            //add main class for position handling
            AddDriver(driverID, lapsCompleted, trackLength, PersonalBestData.Unit.meters, 5, carClass);
        }

        public static void AddDriver(int driverID, int lapsCompleted, double trackLength, PersonalBestData.Unit unit = PersonalBestData.Unit.meters, int resolution = 5, string carClass = null)
        {
            // Drivers may be added before Clear has set up the dictionary, so it is created on
            // demand.
            if (driversDictionary == null)
            {
                driversDictionary = new ConcurrentDictionary<int, DriverRH>();
            }

            //add class related objects
            if (carClass != null)
            {
                if (!classPosDictionary.ContainsKey(carClass))
                {
                    //does not exists, so create
                    classPosDictionary[carClass] = new ConcurrentDictionary<int, int>();
                }
                if (!classBestLapObjDictionary.ContainsKey(carClass))
                {
                    classBestLapObjDictionary[carClass] = new List<SessionBestObject>();
                }
                if (!classBestSectorsObjDictionary.ContainsKey(carClass))
                {
                    // Class sector best tables are sized by the current sectorCount, so they must
                    // be created after Clear has set it; a later Clear discards them.
                    classBestSectorsObjDictionary[carClass] = new List<SessionBestObject>[sectorCount];
                    for (int i = 0; i < classBestSectorsObjDictionary[carClass].Length; i++)
                    {
                        classBestSectorsObjDictionary[carClass][i] = new List<SessionBestObject>();
                    }
                }
            }

            //add the driver
            driversDictionary[driverID] = new DriverRH(sectorCount, lapsCompleted, trackLength, hasOpponentsData, unit, resolution, carClass);
        }
        /// <summary>
        /// Sets the finished state of the driver
        /// </summary>
        /// <param name="driverID"></param>
        /// <param name="state"></param>
        public static void SetDriversFinishedState(int driverID, string state)
        {
            if (!driversDictionary.ContainsKey(driverID))
            {
                // The text after the ID is a fixed tag that tells which call site logged the
                // missing key.
                AddKeyNotFount("driversDictionary", driverID.ToString() + "] @ 807");
                return;
            }
            // The finished flag is only ever set to true here; it returns to false only when Clear
            // replaces the driver table.
            driversDictionary[driverID].isFinished = true;
            AddorUpdate_Drivers_InfoDict(driverID, KeyShort.DriverState, state);
        }

        /// <summary>
        /// Returns true if the driver finished is finished.
        /// </summary>
        /// <param name="driverID"></param>
        public static bool GetDriversFinishedState(int driverID)
        {
            if (!driversDictionary.ContainsKey(driverID))
            {
                AddKeyNotFount("driversDictionary", driverID.ToString() + "] @ 819");
                return false;
            }

            return driversDictionary[driverID].isFinished;
        }

        /// <summary>
        /// Used for getting the time penalties of the driver
        /// </summary>
        /// <param name="driverID"></param>
        /// <returns></returns>
        public static CustomTimes GetDriverTimePenalty(int driverID)
        {
            if (!driversDictionary.ContainsKey(driverID))
            {
                AddKeyNotFount("driversDictionary", driverID.ToString() + "] @ 830");
                // An unknown driver gets an empty CustomTimes rather than null so callers can use
                // the result directly.
                return new CustomTimes();
            }
            return driversDictionary[driverID].TimePenalty;
        }

        /// <summary>
        /// Sets the time penalty of the driver
        /// add 0 to reset
        /// </summary>
        /// <param name="driverID"></param>
        /// <param name="penaltyTime"></param>
        public static void SetDriverTimePenalty(int driverID, CustomTimes penaltyTime)
        {
            if(driversDictionary == null)
            {
                return;
            }
            
            if (!driversDictionary.ContainsKey(driverID))
            {
                AddKeyNotFount("driversDictionary", driverID.ToString() + "] @ 846");
                return;
            }
            // The penalty replaces any earlier value instead of adding to it; the summary's "add 0
            // to reset" means passing a zero time.
            driversDictionary[driverID].TimePenalty = penaltyTime;
            AddorUpdate_Drivers_InfoDict(driverID, KeyShort.PenaltyTime, driversDictionary[driverID].TimePenalty);
        }

        /// <summary>
        /// Reurns all ids of all driver
        /// </summary>
        /// <returns></returns>
        public static ICollection<int> GetDriverIDs()
        {
            if (driversDictionary == null)
            {
                driversDictionary = new ConcurrentDictionary<int, DriverRH>();
            }
            // The returned key collection is a snapshot; drivers added later do not appear in it.
            return driversDictionary.Keys;
        }

        /// <summary>
        /// Returns the count of drivers
        /// </summary>
        /// <returns></returns>
        public static int GetDriversCount()
        {
            if (driversDictionary == null)
            {
                driversDictionary = new ConcurrentDictionary<int, DriverRH>();
            }
            return driversDictionary.Count;
        }

        /// <summary>
        /// Returns the amount of finished laos for the driver
        /// </summary>
        /// <param name="driverID"></param>
        /// <returns></returns>
        public static int GetDriversLapCount(int driverID)
        {
            if (!driversDictionary.ContainsKey(driverID))
            {
                AddKeyNotFount("driversDictionary", driverID.ToString() + "] @ 883");
                return 0;
            }
            // The count of laps stored for the driver, which depends on how many laps DriverRH
            // keeps.
            return driversDictionary[driverID].laps.Count;
        }

        /// <summary>
        /// Returns the in sector of the driver
        /// </summary>
        /// <param name="driverID"></param>
        /// <returns></returns>
        public static int GetDriversInSector(int driverID)
        {
            if (!driversDictionary.ContainsKey(driverID))
            {
                AddKeyNotFount("driversDictionary", driverID.ToString() + "] @ 894");
                // An unknown driver reports sector 0, which is also a valid sector index.
                return 0;
            }
            return driversDictionary[driverID].inSector;
        }

        /// <summary>
        /// Returns the last completed sector of the driver
        /// </summary>
        /// <param name="driverID"></param>
        /// <returns></returns>
        public static int GetDriversSectorCompleted(int driverID)
        {
            if (!driversDictionary.ContainsKey(driverID))
            {
                AddKeyNotFount("driversDictionary", driverID.ToString() + "] @ 905");
                // -1 for an unknown driver matches the "no completed sector" meaning.
                return -1;
            }
            return driversDictionary[driverID].sectorCompleted;
        }

        #endregion Driver General

        #region Driver Info Dictionary

        /// <summary>
        /// Returns the info of the player (same as using driverID of player)
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public static object GetValue_Player_InfoDict(KeyShort key)
        {
            if (playerID == null)
                return null;
            return GetValue_Drivers_InfoDict(playerID.Value, key);
        }

        /// <summary>
        /// Adds or updates the driver info dictionary
        /// </summary>
        /// <param name="driverID"></param>
        /// <param name="key"></param>
        /// <param name="val"></param>
        public static bool AddorUpdate_Drivers_InfoDict(int driverID, KeyShort key, object val)
        {
            // Writes to unknown drivers are dropped silently and are not logged.
            if (!driversDictionary.ContainsKey(driverID))
            {
                return false;
            }
            if (val == null)
            {
                return false;
            }
            if (key <= KeyShort.Minvalue || key >= KeyShort.Maxvalue)
            {
                return false;
            }
            if (key >= KeyShort._Drivers_Reserved_Start && key <= KeyShort._Drivers_Reserved_End)
            {
                return false;
            }
            driversDictionary[driverID].infoDictionary[key] = val;
            return true;
        }

        /// <summary>
        /// Returns the info of the driver
        /// </summary>
        /// <param name="driverID"></param>
        /// <param name="key"></param>
        /// <returns></returns>
        public static object GetValue_Drivers_InfoDict(int driverID, KeyShort key)
        {
            if (!driversDictionary.ContainsKey(driverID))
            {
                return null;
            }
            if (key <= KeyShort.Minvalue || key >= KeyShort.Maxvalue)
            {
                return null;
            }
            if (key >= KeyShort._Drivers_Reserved_Start && key <= KeyShort._Drivers_Reserved_End)
            {
                return null;
            }
            Object value;
            if (GlobalData.ConnectionInfo == ConnectionState.Connected)
            {
                // A missing key leaves value null through TryGetValue.
                driversDictionary[driverID].infoDictionary.TryGetValue(key, out value);
            }
            else
            {
                // While disconnected every driver reads from the single default driver at ID 0, so
                // all drivers show the same values.
                driversDictionaryDefault[0].infoDictionary.TryGetValue(key, out value);
            }
            return value;
        }
        #endregion Drivers Info Dictionary

        #region Driver Color Dictionary
        public static bool AddorUpdate_Drivers_ColorDictionary(int driverID, KeyShort key, ColorStyleNamesDisplay val)
        {
            if (!driversDictionary.ContainsKey(driverID))
            {
                return false;
            }
            // Colour values must lie strictly between MinValue and MaxValue; NONE is stored only
            // if it lies in that range.
            if (val <= ColorStyleNamesDisplay.MinValue || val >= ColorStyleNamesDisplay.MaxValue)
            {
                return false;
            }
            if (key <= KeyShort.Minvalue || key >= KeyShort.Maxvalue)
            {
                return false;
            }
            if (key >= KeyShort._Drivers_Reserved_Start && key <= KeyShort._Drivers_Reserved_End)
            {
                return false;
            }
            driversDictionary[driverID].colorDictionary[key] = val;
            return true;
        }

        /// <summary>
        /// Returns the color of the player (same as using driverID of player)
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public static ColorStyleNamesDisplay GetValue_Player_ColorDictionary(KeyShort key)
        {
            if (playerID == null)
                return ColorStyleNamesDisplay.NONE;
            return GetValue_Drivers_ColorDictionary(playerID.Value, key);
        }

        /// <summary>
        /// Returns the color of the driver
        /// </summary>
        /// <param name="driverID"></param>
        /// <param name="key"></param>
        /// <returns></returns>
        public static ColorStyleNamesDisplay GetValue_Drivers_ColorDictionary(int driverID, KeyShort key)
        {
            if (!driversDictionary.ContainsKey(driverID))
            {
                return ColorStyleNamesDisplay.NONE;
            }
            if (key <= KeyShort.Minvalue || key >= KeyShort.Maxvalue)
            {
                return ColorStyleNamesDisplay.NONE;
            }
            if (key >= KeyShort._Drivers_Reserved_Start && key <= KeyShort._Drivers_Reserved_End)
            {
                return ColorStyleNamesDisplay.NONE;
            }

            // Colours are not switched on connection state, unlike info values.
            if (driversDictionary[driverID].colorDictionary.TryGetValue(key, out ColorStyleNamesDisplay value))
            {
                return value;
            }
            else
            {
                return ColorStyleNamesDisplay.NONE;
            }
        }
        #endregion Driver Color Dictionary

        #region Driver LastChanged
        /// <summary>
        /// Returns the last changed timestamp of the player (same as using driverID of player)
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public static DateTime? GetValue_Player_LastChangedDictionary(KeyShort key)
        {
            if (playerID == null)
                return null;
            return GetValue_Drivers_LastChangedDictionary(playerID.Value, key);
        }

        /// <summary>
        /// Returns the last changed timestamp of the driver
        /// </summary>
        /// <param name="driverID"></param>
        /// <param name="key"></param>
        /// <returns></returns>
        public static DateTime? GetValue_Drivers_LastChangedDictionary(int driverID, KeyShort key)
        {
            if (!driversDictionary.ContainsKey(driverID))
            {
                return null;
            }
            // Driver keys follow the same ranges as global keys: reserved driver keys are rejected
            // here too.
            if (key <= KeyShort.Minvalue || key >= KeyShort.Maxvalue)
            {
                return null;
            }
            if (key >= KeyShort._Drivers_Reserved_Start && key <= KeyShort._Drivers_Reserved_End)
            {
                return null;
            }

            if (driversDictionary[driverID].lastChangedDictionary.TryGetValue(key, out DateTime value))
            {
                return value;
            }
            else
            {
                return null;
            }
        }
        #endregion Drivers LastChanged

        #region Drivers Delta Dictionary
        /// <summary>
        /// Adds or updates the driver delta dictionary
        /// </summary>
        /// <param name="driverID"></param>
        /// <param name="key"></param>
        /// <param name="val"></param>
        public static bool AddorUpdate_Drivers_DeltaDictionary(int driverID, KeyShort key, CustomTimes val)
        {
            if (!driversDictionary.ContainsKey(driverID))
            {
                return false;
            }
            if (key <= KeyShort.Minvalue || key >= KeyShort.Maxvalue)
            {
                return false;
            }
            if (key >= KeyShort._Drivers_Reserved_Start && key <= KeyShort._Drivers_Reserved_End)
            {
                return false;
            }

            // As with the global delta store, null values are stored as given.
            driversDictionary[driverID].deltaDictionary[key] = val;
            return true;
        }

        /// <summary>
        /// Returns the delta of the player (same as using driverID of player)
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public static CustomTimes? GetValue_Player_DeltaDictionary(KeyShort key)
        {
            if (playerID == null)
                return null;
            return GetValue_Drivers_DeltaDictionary(playerID.Value, key);
        }

        /// <summary>
        /// Returns the delta of the driver
        /// </summary>
        /// <param name="driverID"></param>
        /// <param name="key"></param>
        /// <returns></returns>
        public static CustomTimes? GetValue_Drivers_DeltaDictionary(int driverID, KeyShort key)
        {
            if (!driversDictionary.ContainsKey(driverID))
            {
                return null;
            }
            if (key <= KeyShort.Minvalue || key >= KeyShort.Maxvalue)
            {
                return null;
            }
            if (key >= KeyShort._Drivers_Reserved_Start && key <= KeyShort._Drivers_Reserved_End)
            {
                return null;
            }

            // Deltas do not fall back to the default driver when disconnected.
            if (driversDictionary[driverID].deltaDictionary.TryGetValue(key, out CustomTimes value))
            {
                return value;
            }
            else
            {
                return null;
            }
        }
        #endregion Driver Delta Dictionary
        #endregion Driver
    }

}
