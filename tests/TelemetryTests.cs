/*
 * Checks the sim telemetry store GlobalSimData and its UDP feed. Some tests start GameDataManager
 * on a free loopback port, passed in through SIM_TELEMETRY_PORT, and feed it from StandInSim.
 * Others call GlobalSimData directly after Session has set the connection state, cleared the store
 * and registered driver 7 as the player. Getters give live values only while ConnectionInfo is
 * Connected and fall back to defaults otherwise, which several tests check by switching that
 * state. Dispose stops SimConnect and resets the port variable and GlobalData, because all of this
 * state is static and shared between tests.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Assets.Race_Hub_Scripts.Services.SimData;
using Host;
using QuavaVex.Services;
using QuavaVex.Services.SoftwareUpdate;
using Stubs.Sim;
using UnityEngine;
using Xunit;
using static Tests.TestSetup;

namespace Tests
{
    public class TelemetryTests : IDisposable
    {
        /// <summary>
        /// The driver id used for the player in every session and every sample.
        /// </summary>
        private const int Driver = 7;

        public void Dispose()
        {
            SimConnect.Stop();
            Environment.SetEnvironmentVariable("SIM_TELEMETRY_PORT", null);
            GlobalData.Initialize();
        }

        private static int StartSimConnect()
        {
            Player.Reset();
            Scene.BuildCore(inputLockerMinTime: 0f);
            int port;
            // Binding to port 0 lets the system pick a free UDP port on loopback; the probe is
            // closed at once so the manager can bind the same number.
            using (var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                port = ((IPEndPoint)probe.Client.LocalEndPoint).Port;
            }
            // The variable is set before GameDataManager is added, so it is already in place when
            // the manager starts on the next frame.
            Environment.SetEnvironmentVariable("SIM_TELEMETRY_PORT", port.ToString());
            Scene.Add<GameDataManager>("GameDataManager");
            Player.RunFrame();
            return port;
        }

        private static void Session(int sectors, double trackLength = 2000)
        {
            // A running sim and the Connected state make the getters return live values instead of
            // defaults.
            GlobalData.SimRunning = Sim_ID.UdpTelemetry;
            GlobalData.ConnectionInfo = ConnectionState.Connected;
            GlobalSimData.Clear(sectors, false);
            // Registers the player's driver with the given track length; SetPlayerID then points
            // the Player getters at it.
            GlobalSimData.AddDriver(Driver, 0, trackLength);
            GlobalSimData.SetPlayerID(Driver);
        }

        private static bool Sample(int ms, int sector, double fraction, PitState pit = PitState.OnTrack, bool invalid = false)
        {
            // Every sample belongs to driver 7. The ms value is the lap time and fraction is the
            // lap distance, which is wrapped onto 0 to 1, as the -0.25 sample in a later test
            // shows.
            return GlobalSimData.UpdateCurrentLapTime(Driver, new CustomTimes(ms, invalid), sector, fraction, pit, true);
        }

        /// <summary>
        /// Returns the player's info entry for a key, such as KeyShort.CurLpt + n for sector n or
        /// KeyShort.RaceTime; the cast assumes the entry holds a CustomTimes.
        /// </summary>
        private static CustomTimes Info(KeyShort key) => (CustomTimes)GlobalSimData.GetValue_Player_InfoDict(key);

        [Fact]
        public void GameDataManagerKeepsFirstInstanceStartsSimConnectAndStopsItAtQuit()
        {
            // The store is cleared to 3 sectors first, so the count of 1 read below shows that
            // starting the manager reset the sector layout.
            GlobalSimData.Clear(3, false);
            int port = StartSimConnect();
            Scene.Add<Mediators.LedRendering.LedMediatorMaster>("LedMediatorMaster").gameObject.SetActive(false);
            var first = GameDataManager.Instance;
            // A second GameDataManager is destroyed on its first frame, and
            // GameDataManager.Instance stays with the first one.
            var duplicate = Scene.Add<GameDataManager>("GameDataManager2");
            Player.RunFrame();

            Assert.True(duplicate == null);
            Assert.Same(first, GameDataManager.Instance);
            Assert.Equal(1, GlobalSimData.GetSectorCount());
            using var sim = new StandInSim(port) { DriverId = Driver };
            // One sample is enough for the sim to count as running; the quit below must end that.
            sim.Send(1000, 1, 0.1);
            WaitFor(() => GlobalData.IsASimRunning);
            Application.Quit();
            Assert.Equal(PlayerExit.Quit, Player.Run(timeoutSeconds: 4));
            Assert.False(GlobalData.IsASimRunning);
        }

        [Fact]
        public void StandInSimIsSeenRunningFedEachSampleAndDisconnectsWhenSilent()
        {
            using var sim = new StandInSim(StartSimConnect()) { DriverId = Driver, TimeScale = 20 };
            sim.Start();
            // Waits until the sim is seen running and driver 7 has completed at least one sector,
            // so the live values below have arrived.
            WaitFor(() => GlobalData.IsASimRunning && GlobalSimData.GetDriversSectorCompleted(Driver) >= 1);

            Assert.Equal(Sim_ID.UdpTelemetry, GlobalData.SimRunning);
            Assert.Equal(3, GlobalSimData.GetSectorCount());
            Assert.Equal(Driver, GlobalSimData.GetPlayerID());
            Assert.True((double)GlobalSimData.GetValue_DataDictionary(KeyShort.RPM) > 0);
            Assert.True((double)GlobalSimData.GetValue_DataDictionary(KeyShort.Speed) > 0);
            Assert.True((int)GlobalSimData.GetValue_DataDictionary(KeyShort.Gear) > 0);
            Assert.True(GlobalSimData.GetValue_FlagDictionary(FIA_Flags.Green));
            Assert.False(GlobalSimData.GetValue_FlagDictionary(FIA_Flags.Red));
            Assert.True(Info(KeyShort.CurLpt + 1).totalTimeInMS > 0);
            Assert.True(Info(KeyShort.CurLpt + 1).inValid);
            Assert.True(Info(KeyShort.RaceTime).totalTimeInMS >= Info(KeyShort.CurLpt).totalTimeInMS);

            sim.Stop();
            // After Stop no more datagrams arrive; the manager must declare the sim disconnected
            // within 4 s and clear SimRunning.
            WaitFor(() => GlobalData.ConnectionInfo == ConnectionState.Disconnected, 4000);
            Assert.Equal(Sim_ID.None, GlobalData.SimRunning);
        }

        [Fact]
        public void ClearSetsSectorLayoutAndDefaults()
        {
            // The state is set to disconnected first, so the reads below return defaults.
            GlobalData.ConnectionInfo = ConnectionState.Disconnected;
            GlobalData.SimRunning = Sim_ID.UdpTelemetry;
            // Driver 3 is added only to show that Clear removes drivers.
            GlobalSimData.AddDriver(3, 0, 100);
            GlobalSimData.Clear(3, true);

            Assert.Equal(3, GlobalSimData.GetSectorCount());
            Assert.Equal(0, GlobalSimData.GetDriversCount());
            // Clear also drops the player id.
            Assert.Null(GlobalSimData.GetPlayerID());
            Assert.IsType<CustomDouble>(GlobalSimData.GetValue_DataDictionary(KeyShort.RPM));
            Assert.Equal("KPH", GlobalSimData.GetValue_DataDictionary(KeyShort.Unit_SPD));
            Assert.Equal(1, GlobalSimData.GetValue_DataDictionary(KeyShort.MaxGear));
            // After switching to Connected, the reads show the values Clear stored: 3 sectors, an
            // RpmMax of 500.0 and a CustomTimes slot for sector key SBlpt + 3.
            GlobalData.ConnectionInfo = ConnectionState.Connected;
            Assert.Equal(3, GlobalSimData.GetValue_DataDictionary(KeyShort.SectorCount));
            Assert.Equal(500.0, GlobalSimData.GetValue_DataDictionary(KeyShort.RpmMax));
            Assert.IsType<CustomTimes>(GlobalSimData.GetValue_DataDictionary(KeyShort.SBlpt + 3));
        }

        [Fact]
        public void DataStoreLiveWinsWhileConnectedDefaultsWhileNotAndRefusesKeysOutsideRanges()
        {
            Session(1);
            Assert.True(GlobalSimData.AddorUpdate_DataDictionary(KeyShort.RPM, 6000.0));
            Assert.True(GlobalSimData.AddorUpdate_DataDictionary(KeyShort.Speed, 120.0));
            Assert.Equal(6000.0, GlobalSimData.GetValue_DataDictionary(KeyShort.RPM));
            // Gear was never set, so the live store has nothing for it and returns null instead of
            // a default.
            Assert.Null(GlobalSimData.GetValue_DataDictionary(KeyShort.Gear));

            GlobalData.ConnectionInfo = ConnectionState.Disconnected;
            // Once disconnected, RPM falls back to its default CustomDouble, while the test
            // expects Speed to still read 120.0.
            Assert.IsType<CustomDouble>(GlobalSimData.GetValue_DataDictionary(KeyShort.RPM));
            Assert.Equal(120.0, GlobalSimData.GetValue_DataDictionary(KeyShort.Speed));

            // Keys at the ends of the range, at the bounds of the reserved driver block and at
            // 1500 are refused by every setter, and the getters answer NONE or null for them.
            foreach (var key in new[] { KeyShort.Minvalue, KeyShort._Drivers_Reserved_Start, (KeyShort)1500, KeyShort._Drivers_Reserved_End, KeyShort.Maxvalue })
            {
                Assert.False(GlobalSimData.AddorUpdate_DataDictionary(key, 1));
                Assert.False(GlobalSimData.AddorUpdate_DataDictionaryDefault(key, 1));
                Assert.False(GlobalSimData.AddorUpdate_ColorDictionary(key, DynamicColors.Red));
                Assert.False(GlobalSimData.AddorUpdate_DeltaDictionary(key, new CustomTimes(1)));
                Assert.False(GlobalSimData.AddorUpdate_Drivers_InfoDict(Driver, key, 1));
                Assert.Equal(ColorStyleNamesDisplay.NONE, GlobalSimData.GetValue_ColorDictionary(key));
                Assert.Null(GlobalSimData.GetValue_DeltaDictionary(key));
            }
            // A null value is refused even for a valid key.
            Assert.False(GlobalSimData.AddorUpdate_DataDictionary(KeyShort.RPM, null));
        }

        [Fact]
        public void FlagsAndLedsReadFalseWhileDisconnectedAndRecordRealChangesOnly()
        {
            // Clear seeds the sim's flags with false: setting one false again is no change.
            Session(1);
            // The private static change log is read through reflection and emptied, so only the
            // changes made below appear in it.
            var changed = (ConcurrentDictionary<Enum, object>)typeof(GlobalSimData).GetField("dataChangedDict", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            changed.Clear();

            // The call returns true, but the flag was already false, so nothing is logged as
            // changed.
            Assert.True(GlobalSimData.AddorUpdate_FlagDictionary(FIA_Flags.Blue, false));
            Assert.Empty(changed);
            Assert.True(GlobalSimData.AddorUpdate_FlagDictionary(FIA_Flags.Blue, true));
            Assert.Equal(true, changed[FIA_Flags.Blue]);
            Assert.True(GlobalSimData.GetValue_FlagDictionary(FIA_Flags.Blue));
            // Flags at Maxvalue and 0, and the LED at Minvalue, are outside the valid ranges and
            // are refused; reading the LED at Maxvalue gives false.
            Assert.False(GlobalSimData.AddorUpdate_FlagDictionary(FIA_Flags.Maxvalue, true));
            Assert.False(GlobalSimData.AddorUpdate_FlagDictionary(0, true));
            Assert.False(GlobalSimData.AddorUpdate_LedDictionary(LED_EventNew.Minvalue, true));
            Assert.False(GlobalSimData.GetValue_LedDictionary(LED_EventNew.Maxvalue));
            GlobalData.ConnectionInfo = ConnectionState.Disconnected;
            // Once disconnected, the flag reads false even though it was set to true.
            Assert.False(GlobalSimData.GetValue_FlagDictionary(FIA_Flags.Blue));
        }

        [Fact]
        public void ColorsMapToDisplayStylesAndDeltasAreStored()
        {
            Session(1);
            // Colours are stored as display styles: Orange maps to NEGATIVE_RED and Purple to
            // BESTOFALL_PURPLE, while Maxvalue is refused.
            Assert.True(GlobalSimData.AddorUpdate_ColorDictionary(KeyShort.RPM, DynamicColors.Orange));
            Assert.Equal(ColorStyleNamesDisplay.NEGATIVE_RED, GlobalSimData.GetValue_ColorDictionary(KeyShort.RPM));
            Assert.True(GlobalSimData.AddorUpdate_ColorDictionary(KeyShort.RPM, DynamicColors.Purple));
            Assert.Equal(ColorStyleNamesDisplay.BESTOFALL_PURPLE, GlobalSimData.GetValue_ColorDictionary(KeyShort.RPM));
            Assert.False(GlobalSimData.AddorUpdate_ColorDictionary(KeyShort.RPM, DynamicColors.Maxvalue));

            Assert.True(GlobalSimData.AddorUpdate_DeltaDictionary(KeyShort.PBlpt, new CustomTimes(-250, false, 3, true)));
            Assert.Equal(-250, GlobalSimData.GetValue_DeltaDictionary(KeyShort.PBlpt).Value.totalTimeInMS);
            // Storing a delta does not create a last-changed entry for its key.
            Assert.Null(GlobalSimData.GetValue_LastChangedDictionary(KeyShort.PBlpt));
        }

        [Fact]
        public void DriverRegistryAndPerDriverStoresFallBackToDefaultDriverWhileDisconnected()
        {
            Session(2);
            // Driver 8 is registered with 2 as its second argument and the class "GT3"; its lap
            // count reads 3 below.
            GlobalSimData.AddDriver(8, 2, 0, "GT3");
            GlobalSimData.SetDriverTimePenalty(8, new CustomTimes(5000));
            GlobalSimData.SetDriversFinishedState(8, "Finished");

            Assert.Equal(new[] { 7, 8 }, GlobalSimData.GetDriverIDs().OrderBy(i => i));
            Assert.Equal("GT3", GlobalSimData.GetDriver(8).carClassName);
            Assert.Equal(3, GlobalSimData.GetDriversLapCount(8));
            Assert.True(GlobalSimData.GetDriversFinishedState(8));
            Assert.Equal(5000, GlobalSimData.GetDriverTimePenalty(8).totalTimeInMS);
            Assert.Equal("Finished", GlobalSimData.GetValue_Drivers_InfoDict(8, KeyShort.DriverState));
            // No sample has been sent yet, so driver 7 is in sector 0 with -1 sectors completed,
            // and no positions exist.
            Assert.Equal((0, -1), (GlobalSimData.GetDriversInSector(Driver), GlobalSimData.GetDriversSectorCompleted(Driver)));
            Assert.Equal((0, (int?)null, (int?)null), (GlobalSimData.GetPosCount(), GlobalSimData.GetDriverByPos(1), GlobalSimData.GetPosByDriverId(Driver)));

            Assert.True(GlobalSimData.AddorUpdate_Drivers_ColorDictionary(Driver, KeyShort.Gear, ColorStyleNamesDisplay.POSITIVE_GREEN));
            // MaxValue lies outside the styles and is refused; driver 99 is unknown, so the info
            // write for it fails.
            Assert.False(GlobalSimData.AddorUpdate_Drivers_ColorDictionary(Driver, KeyShort.Gear, ColorStyleNamesDisplay.MaxValue));
            Assert.True(GlobalSimData.AddorUpdate_Drivers_DeltaDictionary(Driver, KeyShort.LastLpt, new CustomTimes(-10)));
            Assert.False(GlobalSimData.AddorUpdate_Drivers_InfoDict(99, KeyShort.Gear, 3));
            // The Player getters read driver 7's entries, the id that SetPlayerID set.
            Assert.Equal(ColorStyleNamesDisplay.POSITIVE_GREEN, GlobalSimData.GetValue_Player_ColorDictionary(KeyShort.Gear));
            Assert.Equal(-10, GlobalSimData.GetValue_Player_DeltaDictionary(KeyShort.LastLpt).Value.totalTimeInMS);
            Assert.Null(GlobalSimData.GetValue_Player_LastChangedDictionary(KeyShort.Gear));
            GlobalData.ConnectionInfo = ConnectionState.Disconnected;
            // Per-driver info also reads null once disconnected.
            Assert.Null(GlobalSimData.GetValue_Drivers_InfoDict(8, KeyShort.DriverState));
        }

        [Fact]
        public void LapTimingStoresFinishedSectorMovesOnFillsTraceAndMarksInAndOutLapsInvalid()
        {
            Session(2);
            Assert.True(Sample(1000, 1, 0.125));
            // Entering sector 2 at 2500 ms closes sector 1 with that time.
            Assert.True(Sample(2500, 2, 0.5));
            var driver = GlobalSimData.GetDriver(Driver);

            Assert.Equal(2500, Info(KeyShort.CurLpt + 1).totalTimeInMS);
            Assert.Equal((2, 1), (driver.inSector, driver.sectorCompleted));
            Assert.True(Sample(3100, 2, 0.625));
            // Sector 2's running time is the lap time minus sector 1's time: 3100 - 2500 = 600.
            Assert.Equal(600, Info(KeyShort.CurLpt + 2).totalTimeInMS);
            Assert.Equal(3100, Info(KeyShort.RaceTime).totalTimeInMS);
            // With 400 trace slots per lap, fraction 0.125 is slot 50 at 1000 ms, so slot 25 is
            // filled halfway with 500. Fraction 0.5 is slot 200 at 2500 and 0.625 is slot 250 at
            // 3100, so slot 225 gets 2800. Slot 150 lies inside the jump from sector 1 to sector 2
            // and stays 0.
            int[] trace = driver.lapsData[0];
            Assert.Equal((500, 1000, 0, 2500, 2800), (trace[25], trace[50], trace[150], trace[200], trace[225]));

            // A pit lane sample marks the running sector invalid and colours it red.
            Assert.True(Sample(3500, 2, 0.75, PitState.PitLane));
            Assert.True(Info(KeyShort.CurLpt + 2).inValid);
            Assert.Equal(ColorStyleNamesDisplay.NEGATIVE_RED, GlobalSimData.GetValue_Player_ColorDictionary(KeyShort.CurLpt + 2));
            // A lap time back at 500 in sector 1 starts a new lap; after the pit lane sample, the
            // test expects inLap and outLap both set and the new first sector invalid.
            Assert.True(Sample(500, 1, 0.0625));
            Assert.True(Info(KeyShort.CurLpt + 1).inValid);
            Assert.Equal((true, true), (driver.inLap, driver.outLap));
        }

        [Fact]
        public void LapTimingRefusesUnknownRepeatedEmptyAndInconsistentSamples()
        {
            Session(3);
            // Unknown driver 99 is refused.
            Assert.False(GlobalSimData.UpdateCurrentLapTime(99, new CustomTimes(1000), 1, 0.1, PitState.OnTrack));
            // A zero lap time is refused, but its invalid flag still marks the lap and its first
            // sector invalid.
            Assert.False(Sample(0, 1, 0, invalid: true));
            var driver = GlobalSimData.GetDriver(Driver);
            Assert.True(driver.laps[0].time.inValid && driver.laps[0].sectors[0].inValid);

            // A fresh session makes the next checks start clean.
            Session(3);
            driver = GlobalSimData.GetDriver(Driver);
            Assert.True(Sample(2000, 1, 0.25));
            // An exact repeat of the last sample is refused.
            Assert.False(Sample(2000, 1, 0.25));
            Assert.True(Sample(2400, 2, 0.3));
            // Entering a middle sector records its start slot (0.3 of 400 slots), which its deltas measure from.
            Assert.Equal(120, ((int[])typeof(GlobalSimData).GetField("sectorStartIndex", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null))[1]);
            // A crossing whose lap time is not past the sectors before it only moves the sector on.
            Assert.True(Sample(2300, 3, 0.7));
            Assert.Equal(3, driver.inSector);
            Assert.Equal(0, driver.laps[0].sectors[1].totalTimeInMS);
            // A sector beyond the count closes the last sector and is not valid, so no start slot is kept for it.
            Assert.True(Sample(5000, 4, 0.9));
            Assert.Equal(4, driver.inSector);
            // A negative fraction (before the line) is wrapped onto the lap's end.
            Assert.True(Sample(5100, 3, -0.25));
            Assert.Equal(0.75, driver.lapDistanceInPercent);

            // The player is re-added with a track length of 0; an invalid sample after that turns
            // the current lap red.
            GlobalSimData.AddDriver(Driver, 0, 0);
            Assert.True(Sample(1000, 1, 0.1, invalid: true));
            Assert.Equal(ColorStyleNamesDisplay.NEGATIVE_RED, GlobalSimData.GetValue_Player_ColorDictionary(KeyShort.CurLpt));
        }

        [Fact]
        public void UnknownDriversAreLoggedOnceWithCountsAndTheMissingKeysLogIsReset()
        {
            Session(1);
            // Writing the log and draining the queue first clears any missing keys and queued
            // lines left by earlier tests.
            GlobalSimData.WriteKeyNotFoundToLog();
            ErrorInformer.TakeQueuedLines();
            GlobalSimData.SetSimID(Sim_ID.UdpTelemetry);
            for (int i = 0; i < 3; i++)
            {
                // All three lookups of unknown driver 42 answer 0, but only one line is logged.
                Assert.Equal(0, GlobalSimData.GetDriversInSector(42));
            }
            Assert.Single(ErrorInformer.TakeQueuedLines(), l => l.Contains("driversDictionary[42] @ 894"));

            // The summary lists the sim and each missing key with its count, 3x here, and then
            // resets, so a second write logs nothing.
            GlobalSimData.WriteKeyNotFoundToLog();
            var lines = ErrorInformer.TakeQueuedLines();
            Assert.Contains(lines, l => l.EndsWith("Sim_ID: UdpTelemetry keyNotFound:"));
            Assert.Contains(lines, l => l.EndsWith("driversDictionary[42] @ 894 3x"));
            GlobalSimData.WriteKeyNotFoundToLog();
            Assert.Empty(ErrorInformer.TakeQueuedLines());
        }

        [Fact]
        public void TelemetryAndCarDataPathsAreUnderTheUserDataFolder()
        {
            Player.Reset();
            Scene.BuildCore(inputLockerMinTime: 0f);
            string userData = SoftwareUpdateService.GetWinUserDataPath();
            // The user data path ends with a separator, so folder names are appended directly, and
            // both paths end with a backslash.
            Assert.Equal(userData + "Telemetry\\", GlobalSimData.GetTelemetryPath());
            Assert.Equal(userData + "Common Data\\CarData\\", GlobalSimData.GetCarDataPath());
        }
    }
}
