/*
 * Tests app-wide services in a scene built by the test host: debug state, debug button actions,
 * localized device names, logging from worker threads and persisted settings. Each test begins
 * with Player.Reset so static state left by an earlier test is not seen. Tests that change
 * process-wide state, such as the debug-build flag, console output, a static event or the prefs
 * path, undo it in a finally block so later tests start clean. The settings test also calls
 * Player.Reset halfway through to act as a restart, and expects values to come back from the prefs
 * file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Host;
using Mediators.LedRendering;
using QuavaVex.Services;
using QuavaVex.Services.SoftwareUpdate;
using QuavaVex.SimSportsDevices;
using Race_Hub_Scripts.Events;
using Race_Hub_Scripts.SimSportsDevices.XML;
using ServicesAndManagers;
using UnityEngine;
using UnityEngine.Localization;
using Xunit;

namespace Tests
{
    public class AppTests
    {
        [Fact]
        public void DebugFlagsAreSetAtStartAndPauseIsFollowed()
        {
            Player.Reset();
            // Set before Scene.BuildCore because the test checks flags that are set as the scene
            // starts; it is cleared in finally so other tests don't run as a debug build.
            Player.IsDebugBuild = true;
            try
            {
                Scene.BuildCore();
                Assert.True(DebugManager.IsDebugging);
                Assert.True(DebugManager.IsPlaying);
                Assert.False(DebugManager.IsEditor);
                // Pausing the player is expected to show up in DebugManager.IsPaused, both when
                // pausing and when resuming.
                Player.SetPaused(true);
                Assert.True(DebugManager.IsPaused);
                Player.SetPaused(false);
                Assert.False(DebugManager.IsPaused);
            }
            finally
            {
                Player.IsDebugBuild = false;
            }
        }

        [Fact]
        public void DebugButtonRunsRegisteredActionsInOrder()
        {
            Player.Reset();
            Scene.BuildCore();
            var order = new List<int>();
            DebugManager.AddDebugButton1Action(() => order.Add(1));
            // Two actions on the same button; one click must run both, in the order they were
            // added.
            DebugManager.AddDebugButton1Action(() => order.Add(2));

            DebugManager.Instance.debugButton1.Click();

            Assert.Equal(new[] { 1, 2 }, order);
        }

        [Fact]
        public void DeviceTypeNameComesFromLocalizerTableAndIsNullWithoutLocalizer()
        {
            Player.Reset();
            // The string table is keyed by (table, entry); only Pedal gets an entry, so the
            // Wheelbase lookup below is expected to give the enum's name instead.
            LocalizedString.Strings[("Devices", "Pedal")] = "Pedals";
            var localizer = new EnumLocalizer<SimDeviceType>();
            localizer.localizedStrings.Add(new SerializableKeyValuePair<SimDeviceType, LocalizedString> { Key = SimDeviceType.Pedal, Val = new LocalizedString("Devices", "Pedal") });
            // The localizer is handed to the new manager under the name simDeviceTypeLocalizer.
            Scene.Add<LocalizationStringManager>("Localization", ("simDeviceTypeLocalizer", localizer));

            Assert.Equal("Pedals", LocalizationStringManager.GetSimDeviceTypeLocalizedString(SimDeviceType.Pedal));
            Assert.Equal("Wheelbase", LocalizationStringManager.GetSimDeviceTypeLocalizedString(SimDeviceType.Wheelbase));

            Player.Reset();
            // A manager added with no localizer must give null, even for Pedal.
            Scene.Add<LocalizationStringManager>("Localization");
            Assert.Null(LocalizationStringManager.GetSimDeviceTypeLocalizedString(SimDeviceType.Pedal));
        }

        [Fact]
        public void LogLinesFromWorkerThreadsReachConsoleAndLogFile()
        {
            Player.Reset();
            Scene.BuildCore();
            // Backslashes in the user data path become forward slashes so Path.Combine gives a
            // usable path on non-Windows hosts.
            var log = Path.Combine(SoftwareUpdateService.GetWinUserDataPath().Replace('\\', '/'), "Logs", "RaceHub.log");
            var console = new StringWriter();
            var original = Console.Out;
            // Synchronized because the two tasks below write at the same time, and a plain
            // StringWriter is not thread-safe.
            Console.SetOut(TextWriter.Synchronized(console));
            try
            {
                Task.WaitAll(Task.Run(() => ErrorInformer.AddMessage("worker line A")),
                    Task.Run(() => ErrorInformer.AddErrorWithTrace("worker line B", "trace B")));
            }
            finally
            {
                // Restored in finally so a failing task can't leave the console redirected for
                // later tests.
                Console.SetOut(original);
            }
            // The log file is written explicitly before it is read, so the test doesn't wait on
            // any background write.
            LogFileManager.Instance.WriteLogFile();

            // Each console line is expected to begin with a timestamp such as yyyy-MM-dd
            // HH:mm:ss.fff, then the level, then the message.
            Assert.Matches(@"\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\.\d{3} INFO worker line A", console.ToString());
            // An error's trace goes on the line after its message, joined by a bare newline.
            Assert.Contains("ERROR worker line B\ntrace B", console.ToString());
            var written = File.ReadAllText(log);
            Assert.Contains("INFO worker line A", written);
            Assert.Contains("ERROR worker line B\ntrace B", written);
        }

        [Fact]
        public void ChangedSettingRaisesEventAndIsKeptAcrossRestart()
        {
            Player.Reset();
            // A fresh file per run so values saved by earlier runs can't change the default read
            // below.
            Player.PlayerPrefsPath = Path.Combine(TestSetup.Root, "prefs-" + Guid.NewGuid() + ".txt");
            RaceHubSettingChangedEventArgs raised = null;
            EventHandler<RaceHubSettingChangedEventArgs> handler = (sender, args) => raised = args;
            SettingsManager.RaceHubSettingChangedEvent += handler;
            try
            {
                // A setting that was never set reads as -1, compared as an int.
                Assert.Equal(-1, (int)SettingsManager.GetEnumSetting<DeviceIdleModeEffect>(RaceHubSettingsEnum.LedIdleMode));
                SettingsManager.SetEnumSetting(RaceHubSettingsEnum.LedIdleMode, DeviceIdleModeEffect.Wave);
                Assert.Equal(RaceHubSettingsEnum.LedIdleMode, raised.Setting);
                Assert.Equal(DeviceIdleModeEffect.Wave, raised.Value);

                // Acts as a restart: the value must now come back from the prefs file.
                Player.Reset();
                Assert.Equal(DeviceIdleModeEffect.Wave, SettingsManager.GetEnumSetting<DeviceIdleModeEffect>(RaceHubSettingsEnum.LedIdleMode));
            }
            finally
            {
                // The event is static, so the handler is removed to keep it from firing in later
                // tests.
                SettingsManager.RaceHubSettingChangedEvent -= handler;
                Player.PlayerPrefsPath = null;
            }
        }
    }
}
