/*
 * Tests the software and firmware update service against a local HTTP server. DownloadServer
 * copies the downloads folder, points its address files at the test port, starts python3's
 * http.server there and waits until it answers; disposing it kills the process, so later checks
 * run offline. RunUpdateCheck starts the service's private update coroutine through reflection and
 * drives the player loop until it ends, then returns the log lines it queued. The tests read the
 * app and firmware update states and the version and path texts, and they download the installer
 * and firmware files.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using Assets.Race_Hub_Scripts.SimSportsDevices.DataObjects.FirmwareVersions;
using QuavaVex;
using QuavaVex.Services;
using QuavaVex.Services.SoftwareUpdate;
using QuavaVex.SimSportsDevices;
using ServicesAndManagers;
using UnityEngine;
using Xunit;
using static Tests.TestSetup;

namespace Tests
{
    public class UpdateTests
    {
        // The download server stand-in on the tests' port, started in a built scene (the online check reads the update
        // service's address). It serves a copy of stubs/downloads whose installer addresses name that port, not 8000.
        internal sealed class DownloadServer : IDisposable
        {
            private readonly Process process;

            public DownloadServer()
            {
                // Walks up from the test binaries' folder until it finds one that holds
                // stubs/downloads; TrimEnd makes GetDirectoryName drop a whole folder rather than
                // just a trailing slash.
                var root = AppContext.BaseDirectory;
                while (!Directory.Exists(Path.Combine(root, "stubs", "downloads")))
                {
                    root = Path.GetDirectoryName(root.TrimEnd('/'));
                }
                var source = Path.Combine(root, "stubs", "downloads");
                // The files are copied under the test root, so the rewrite below never touches the
                // source files.
                var folder = Path.Combine(TestSetup.Root, "downloads");
                foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
                {
                    var target = Path.Combine(folder, Path.GetRelativePath(source, file));
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    File.Copy(file, target, true);
                    // Files with this marker in their path hold addresses; their port is rewritten
                    // so the addresses name the test port.
                    if (file.Contains("racehubdownloadaddress"))
                    {
                        File.WriteAllText(target, File.ReadAllText(file).Replace(":8000/", $":{TestSetup.DownloadPort}/"));
                    }
                }
                // http.server serves the copied folder on loopback at DownloadPort.
                process = Process.Start(new ProcessStartInfo("python3", $"-m http.server --bind 127.0.0.1 {TestSetup.DownloadPort} --directory \"{folder}\"")
                {
                    RedirectStandardOutput = true,
                    RedirectStandardError = true
                });
                // Reading the redirected output and error streams asynchronously keeps their
                // buffers from filling up and stalling the server.
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
                using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(1) };
                // Polls the root page with 1 s requests for up to 10 s; a refused connection
                // surfaces from .Result as an AggregateException and counts as not ready yet.
                WaitFor(() =>
                {
                    try
                    {
                        return client.GetAsync($"http://127.0.0.1:{TestSetup.DownloadPort}/").Result.IsSuccessStatusCode;
                    }
                    catch (AggregateException)
                    {
                        return false;
                    }
                }, 10000);
                // The state is checked again now that the server answers, so the service sees a
                // connection; Dispose checks again after the kill, so the next update check runs
                // offline.
                InternetConnectionService.CheckInternetConnectionState();
            }

            public void Dispose()
            {
                process.Kill();
                process.WaitForExit();
                InternetConnectionService.CheckInternetConnectionState();
            }
        }

        // The check the service's timer starts: through CoroutineHandler and the player loop; returns its log lines.
        internal static List<string> RunUpdateCheck()
        {
            // Lines queued before the check are dropped, so only the check's own lines come back.
            ErrorInformer.TakeQueuedLines();
            var done = false;
            // The coroutine is private and static, so it is looked up through reflection and
            // invoked with no arguments.
            var check = (IEnumerator)typeof(SoftwareUpdateService)
                .GetMethod("CO_CheckForUpdatesToAppAndDevices", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
            CoroutineHandler.StartCoroutineExternal(Then(check, () => done = true));
            // Frames run until Then's callback sets done, within the limit of 20 passed to
            // RunUntil.
            RunUntil(() => done, 20);
            return ErrorInformer.TakeQueuedLines();
        }

        private static IEnumerator Then(IEnumerator routine, Action after)
        {
            // As a coroutine of its own, so that a check ended by an exception is waited for too.
            yield return UnityEngine.Object.FindObjectOfType<CoroutineHandler>().StartCoroutine(routine);
            // Runs once the inner coroutine has ended, whether it completed or threw.
            after();
        }

        [Fact]
        public void UpdateCheckReadsServerFilesAndWarnsOnceWhenOffline()
        {
            // The start-up lines are logged only the first time the service initialises, so they
            // are checked only when this test is the first to build the scene.
            var firstRun = !SoftwareUpdateManager.SoftwareUpdateServiceInitialized;
            var startLines = new List<string>();
            var dialogLines = new List<string>();
            Action<string> onUi = line => dialogLines.Add(line);
            var checkedEvents = 0;
            EventHandler onChecked = (s, e) => checkedEvents++;
            // The UI and version-checked events are static, so the finally block unsubscribes to
            // stop other tests from feeding these lists.
            Player.UiLineWritten += onUi;
            try
            {
                BuildCoreScene();
                startLines = ErrorInformer.TakeQueuedLines();
                using (new DownloadServer())
                {
                    SoftwareUpdateService.EventHandlerSoftwareVersionChecked += onChecked;
                    var lines = RunUpdateCheck();
                    Assert.Contains(lines, l => l.Contains("Local version is : 1.0.0 Online version is: 1.1.0"));
                    Assert.Contains(lines, l => l.EndsWith("Checked for software updates"));
                    Assert.DoesNotContain(lines, l => l.Contains("ERROR"));

                    // A version file that does not parse ends that check; the next one runs.
                    var versionFile = Path.Combine(Root, "downloads", "racehub", "currentswversion.txt");
                    File.WriteAllText(versionFile, "1.1.x");
                    Assert.Contains(RunUpdateCheck(), l => l.Contains("Error while parsing online SW version: 1.1.x"));
                    File.WriteAllText(versionFile, "1.1.0");
                    Assert.Contains(RunUpdateCheck(), l => l.Contains("Online version is: 1.1.0"));
                }
                if (firstRun)
                {
                    Assert.Contains(startLines, l => l.Contains("RaceHub version is 1.0.0"));
                    Assert.Contains(startLines, l => l.Contains("OS: "));
                    Assert.Contains(startLines, l => l.Contains("GPU: "));
                }
                // With 1.0.0 installed and 1.1.0 online, the app is OutDated; the state, firmware
                // and changelog read from the server are still there after it stops.
                Assert.Equal(UpdateState.OutDated, SoftwareUpdateService.SoftwareUpdateState);
                Assert.Equal("1.3.0", SoftwareUpdateService.GetNewestFirmwareVersion(new List<Enum> { SimDeviceType.Wheelbase }).PresentableString);
                Assert.Equal("Version 1.1.0: placeholder changelog of the download server stand-in.", SoftwareUpdateService._changelogCurrent);
                Assert.True(checkedEvents >= 1);

                dialogLines.Clear();
                // Two checks run with the server gone: the warning is logged once and the dialog
                // title shown once, not once per check.
                var offline = RunUpdateCheck().Concat(RunUpdateCheck()).ToList();
                Assert.Single(offline, l => l.EndsWith("No internet when checking for updates"));
                Assert.Single(dialogLines, l => l == "[ui] DialogBox.Title.text = Can't check for online updates");
            }
            finally
            {
                Player.UiLineWritten -= onUi;
                SoftwareUpdateService.EventHandlerSoftwareVersionChecked -= onChecked;
            }
        }

        private static (UpdateState, bool) Rate(string version, params Enum[] types)
        {
            // Builds a firmware version from the text, lets the service rate it for the given
            // device keys, and returns the state and whether the firmware may be updated.
            var firmware = new VersionBasedFirmwareVersion(Version.Parse(version));
            SoftwareUpdateService.CheckFirmwareVersionVsOnline(types.ToList(), firmware);
            return (firmware.UpdateState, firmware.Updateable);
        }

        [Fact]
        public void DeviceFirmwareStateFollowsNewestAndSupportedVersions()
        {
            BuildCoreScene();
            using (new DownloadServer())
            {
                RunUpdateCheck();
            }
            // Server: newest 1.3.0 for every key; supported from 1.0.0, the wheelbase up to 1.9.0.
            Assert.Equal((UpdateState.OutDated, true), Rate("1.2.0", SimDeviceType.Pedal));
            Assert.Equal((UpdateState.Official, true), Rate("1.3.0", SimDeviceType.Pedal, SimDeviceClass.Initium));
            Assert.Equal((UpdateState.Beta, true), Rate("1.4.0", SimDeviceType.SteeringWheel, SimDeviceType.Display, SimDeviceClass.Invicta));
            Assert.Equal((UpdateState.UnsupportedTooOld, true), Rate("0.9.0", SimDeviceType.SteeringWheel, SimDeviceClass.Initium));
            Assert.Equal((UpdateState.UnsupportedTooNew, false), Rate("2.0.0", SimDeviceType.Wheelbase));
            // The display key alone finds no entry on the server, so its state is Unknown and
            // GetNewestFirmwareVersion returns null for it below.
            Assert.Equal((UpdateState.Unknown, false), Rate("1.2.0", SimDeviceType.Display));
            // 1.0.0, the lowest supported version, still counts as Official.
            Assert.Equal(UpdateState.Official, SoftwareUpdateService.CheckIfDeviceFirmwareIsSupported(new List<Enum> { SimDeviceType.Pedal },
                new VersionBasedFirmwareVersion(1, 0, 0)));
            Assert.Equal("1.3.0", SoftwareUpdateService.GetNewestFirmwareVersion(new List<Enum> { SimDeviceType.Wheelbase, SimDeviceClass.Initium }).PresentableString);
            Assert.Null(SoftwareUpdateService.GetNewestFirmwareVersion(new List<Enum> { SimDeviceType.Display }));
        }

        [Fact]
        public void AppVersionStateByVersionThenBuildNumberAndVersionTexts()
        {
            BuildCoreScene();
            try
            {
                using (new DownloadServer())
                {
                    // On the default channel, 1.0.0 is installed and 1.1.0 is online.
                    SoftwareUpdateService.CheckForSoftwareUpdate();
                    Assert.Equal(UpdateState.OutDated, SoftwareUpdateService.SoftwareUpdateState);
                    Assert.Equal("Version 1.1.0", SoftwareUpdateService.GetOnlineVersionPresentableString());
                    // The test channel offers 1.0.0 with build number 1000: only a fourth version part is a local build number.
                    UnityEngine.Object.FindObjectOfType<GetSWVersion>().versionType = SWVersionType.DEV;
                    // Build number 5 is below the channel's 1000, so the app is OutDated; 2000 is
                    // above it, so the app is Official; with no fourth part, the two 1.0.0
                    // versions match and the app is Official.
                    foreach (var (version, state) in new[] { ("1.0.0.5", UpdateState.OutDated), ("1.0.0.2000", UpdateState.Official), ("1.0.0", UpdateState.Official) })
                    {
                        Player.Version = version;
                        SoftwareUpdateService.CheckForSoftwareUpdate();
                        Assert.Equal(state, SoftwareUpdateService.SoftwareUpdateState);
                    }
                }
            }
            finally
            {
                // Restores the version that other tests expect, even if an assert failed.
                Player.Version = "1.0.0";
            }
            // CompareVersions(local, online) compares numbers: 1.10.0 is newer than 1.9.0, so the
            // result is Beta, which a string comparison would get wrong.
            Assert.Equal(UpdateState.OutDated, SoftwareUpdateService.CompareVersions(new Version(1, 0, 0), new Version(1, 0, 1)));
            Assert.Equal(UpdateState.Official, SoftwareUpdateService.CompareVersions(new Version(1, 1, 0), new Version(1, 1, 0)));
            Assert.Equal(UpdateState.Beta, SoftwareUpdateService.CompareVersions(new Version(1, 10, 0), new Version(1, 9, 0)));
            Assert.Equal("Version 1.0.0", SoftwareUpdateService.GetCurrentVersionPresentableString());
            // Folder paths end with a backslash, and the subfolder is appended directly.
            Assert.Equal(SoftwareUpdateService.GetWinUserDataPath() + "Download\\", SoftwareUpdateService.GetDownloadFolder());
            Assert.Equal(SoftwareUpdateService.GetInstallFolderPath() + "Common Data\\", SoftwareUpdateService.GetCommonDataPath());
            Assert.EndsWith("Premium Pedals\\SimSports_PP25.08.2021rF.hex", SoftwareUpdateService.GetIncluded_Pedal_FW_Path());
            Assert.Equal(new DateTime(2021, 8, 25), SoftwareUpdateService.GetIncluded_Pedal_FW_Date());
        }

        [Fact]
        public void InstallerDownloadsWithProgressWhenOnlineOnly()
        {
            BuildCoreScene();
            var progress = new ConcurrentQueue<(float part, bool done)>();
            var failures = 0;
            Action<float, int, bool> onProgress = (part, bytesPerSecond, done) => progress.Enqueue((part, done));
            Action onFailure = () => Interlocked.Increment(ref failures);
            using (new DownloadServer())
            {
                RunUpdateCheck();
            }
            // The server was stopped after the check, so the download fails: an action is still
            // returned and the failure callback fires once.
            Assert.NotNull(SoftwareUpdateService.DownloadAndInstallNewestVersion(onProgress, onFailure));
            WaitFor(() => failures == 1);
            using (new DownloadServer())
            {
                // The returned action would start the installer and quit: it is not run here.
                Assert.NotNull(SoftwareUpdateService.DownloadAndInstallNewestVersion(onProgress, onFailure));
                // With the server up, the download completes, and the progress callback reports
                // parts above 0 before the done report.
                WaitFor(() => progress.Any(p => p.done));
            }
            Assert.Equal(1, failures);
            Assert.Contains(progress, p => !p.done && p.part > 0f);
            Assert.Equal("placeholder installer", File.ReadAllText(SoftwareUpdateService.GetDownloadFolder() + "setup.exe"));
            progress.Clear();
            // The installer is already in the download folder, and the test expects a single done
            // report at 1 with no partial progress.
            SoftwareUpdateService.DownloadAndInstallNewestVersion(onProgress, onFailure);
            Assert.Equal(new[] { (1f, true) }, progress);
        }

        [Fact]
        public void LegacyFirmwareDownloadSavesHexNamedByFirmwareString()
        {
            BuildCoreScene();
            // Two layouts: type letters at 7 and 17 around dd.mm.yy at 9, or at 4 and 15 around dd.mm.yy at 7.
            var pedalType = SoftwareUpdateService.GetFirmwareType("SimPed PP25.08.21rF");
            var displayType = SoftwareUpdateService.GetFirmwareType("LCD_V2 05.03.20rB");
            // GetFirmwareType joins the two letter pairs, PP with rF and V2 with rB, and returns
            // an empty string for null.
            Assert.Equal(("PPrF", "V2rB", ""), (pedalType, displayType, SoftwareUpdateService.GetFirmwareType(null)));
            Assert.Equal(new DateTime(2021, 8, 25), SoftwareUpdateService.GetFirmwareDate("SimPed PP25.08.21rF"));
            Assert.Equal(new DateTime(2020, 3, 5), SoftwareUpdateService.GetFirmwareDate("LCD_V2 05.03.20rB"));
            // Text without a date yields the fixed fallback date.
            Assert.Equal(new DateTime(2000, 1, 1), SoftwareUpdateService.GetFirmwareDate("no date"));
            using (new DownloadServer())
            {
                // The saved file names embed the type strings, and both files hold exactly what
                // the server serves.
                var pedalHex = SoftwareUpdateService.DownloadLatestFirmware(SimDeviceType.Pedal, pedalType);
                var displayHex = SoftwareUpdateService.DownloadLatestFirmware(SimDeviceType.Display, displayType);
                Assert.EndsWith("SimSports_PPrF.hex", pedalHex);
                Assert.EndsWith("UGTLCDV2-V2rB.hex", displayHex);
                Assert.Equal(":00000001FF\n", File.ReadAllText(pedalHex));
                Assert.Equal(":00000001FF\n", File.ReadAllText(displayHex));
                // An unknown type downloads nothing and returns an empty string.
                Assert.Equal("", SoftwareUpdateService.DownloadLatestFirmware(SimDeviceType.Pedal, "XXxx"));
            }
        }
    }
}
