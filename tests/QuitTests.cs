/*
 * Exercises the quit sequence from end to end: Application.Quit goes through
 * ApplicationQuitManager, and Player.Run drives frames until the loop exits with Quit or Timeout.
 * Each test first resets the Player and the static IsQuitting flag and builds a scene. It then
 * deletes the log file, so any text read after the quit was written by that quit alone. The checks
 * cover quit actions running once and in order, pedal settings being saved and devices disposed,
 * the input locker's message and minimum time, a quit refused during a firmware update, and the
 * force-quit timer ending a quit that a held device queue blocks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Host;
using Mediators.LedRendering;
using QuavaVex.Services.SoftwareUpdate;
using QuavaVex.SimSportsDevices.Manager;
using ServicesAndManagers;
using Stubs.Devices;
using UnityEngine;
using Xunit;
using static Tests.TestSetup;

namespace Tests
{
    public class QuitTests : IDisposable
    {
        /// <summary>
        /// Holds the UI lines that the tests search for "[ui] ..." entries; xUnit makes a new
        /// instance for each test, so every test starts with its own list.
        /// </summary>
        private readonly List<string> ui = CaptureUi();

        /// <summary>
        /// xUnit calls this after every test, whether it passed or failed, so devices plugged by
        /// one test do not carry over into the next.
        /// </summary>
        public void Dispose() => UnplugAll();

        // The core scene with an idle LED master (the quit waits on its quit colour only when devices exist);
        // returns the log file, emptied.
        private static string BuildQuitScene(float quitTimeoutSeconds, float inputLockerMinTime)
        {
            // The quit flag is static and a finished quit leaves it true, so it is cleared before
            // every scene is built.
            Player.Reset();
            ApplicationQuitManager.IsQuitting = false;
            Scene.BuildCore(quitTimeoutSeconds, inputLockerMinTime);
            Scene.Add<LedMediatorMaster>("LedMediatorMaster").gameObject.SetActive(false);
            return EmptyLog();
        }

        private static string EmptyLog()
        {
            // The user data path is built with backslashes; turning them into forward slashes lets
            // Path.Combine and File work on a host whose separator is '/'.
            var log = Path.Combine(SoftwareUpdateService.GetWinUserDataPath().Replace('\\', '/'), "Logs", "RaceHub.log");
            if (File.Exists(log))
            {
                // Once the file is deleted, anything File.ReadAllText finds later was written
                // after this point; a test that reads it needs the quit to write the file again.
                File.Delete(log);
            }
            return log;
        }

        // The scene with the pedal panel and the LEDs, a stand-in plugged in and found until the condition holds.
        private static T BuildScene<T>(float quitTimeoutSeconds, T device, Func<bool> found) where T : Stubs.UsbStandInDevice
        {
            Player.Reset();
            ApplicationQuitManager.IsQuitting = false;
            Scene.BuildCore(quitTimeoutSeconds, 0f);
            Scene.BuildPedalPanel();
            Scene.BuildLeds();
            Scene.Add<SoftwareUpdateManager>("SoftwareUpdateManager");
            // One frame runs the new components' start-up before Plug waits on the found
            // condition.
            Player.RunFrame();
            return Plug(device, found);
        }

        [Fact]
        public void QuitWithPedalSavesItToFlashDisposesDevicesAndEndsInTime()
        {
            var pedal = BuildScene(3f, new PedalStandIn(), () => MediatorPedalsMaster.pedalFound);
            // The log is emptied again after plugging, so lines logged while the pedal was being
            // found do not count and only the quit's output is checked.
            var log = EmptyLog();
            var device = MediatorPedalsMaster.CurrentPedal;
            // Plugging may already save to the pedal, so the count is taken here and the quit must
            // raise it.
            var saved = pedal.SavedCount;

            var watch = Stopwatch.StartNew();
            Application.Quit();
            // Run returns Quit only if the loop ended through the quit within 5 s; Timeout would
            // mean the sequence hung.
            Assert.Equal(PlayerExit.Quit, Player.Run(timeoutSeconds: 5));

            // The scene's quit timeout is 3 s, so ending below that, together with the missing
            // "Force quit on timeout" line, shows the quit finished by itself.
            Assert.True(watch.Elapsed.TotalSeconds < 3);
            Assert.True(pedal.SavedCount > saved);
            Assert.True(device.disposed);
            Assert.True(GlobalDeviceManager.ConnectedSimSportsDevices.IsEmpty);
            Assert.Contains("[ui] InputLocker.Message.text = Saving settings and closing, please wait...", ui);
            var written = File.ReadAllText(log);
            Assert.Contains("--- Running Quit Actions ---", written);
            Assert.DoesNotContain("Force quit on timeout", written);
        }

        [Fact]
        public void QuitWithDeviceThatDoesNotLetGoIsEndedByForceQuitTimer()
        {
            // The quit timeout here is 0.5 s, far below the 5 s that the held command waits.
            BuildScene(0.5f, new PedalStandIn(), () => MediatorPedalsMaster.pedalFound);
            var device = MediatorPedalsMaster.CurrentPedal;
            var log = EmptyLog();
            // The pedal's queue is held, so the quit's save of it never completes.
            using var gate = new ManualResetEventSlim();
            device.analogService.AddDummyCommandToQueue(() => gate.Wait(5000));

            var watch = Stopwatch.StartNew();
            Application.Quit();
            Assert.Equal(PlayerExit.Quit, Player.Run(timeoutSeconds: 4));

            // The elapsed time must be above 1.5 s but under 3 s. The quit therefore ended long
            // before the gate's 5 s wait would have let the save through, so the timer ended it.
            Assert.InRange(watch.Elapsed.TotalSeconds, 1.5, 3);
            Assert.Contains("Force quit on timeout", File.ReadAllText(log));
            // Releases the held command so the queue's thread is not left waiting after the test,
            // then disposes the device here.
            gate.Set();
            device.Dispose();
        }

        [Fact]
        public void QuitInEditorSavesPedalBeingSavedThroughItsProfileAndDisposesIt()
        {
            var guid = Guid.NewGuid();
            var pedal = BuildScene(3f, new PedalStandIn { ProfileId = guid }, () => MediatorPedalsMaster.pedalFound);
            var device = MediatorPedalsMaster.CurrentPedal;
            var profile = Path.Combine(SoftwareUpdateService.GetWinUserDataPath().Replace('\\', '/'), "Profiles", "Pedals", guid + ".xml");
            var saved = pedal.SavedCount;
            // The pedal's queue is held, so the save below is still running when the quit comes.
            using var gate = new ManualResetEventSlim();
            device.analogService.AddDummyCommandToQueue(() => gate.Wait(5000));
            MediatorPedalsMaster.SaveSettingsToCurrentPedal();
            // The profile is deleted after the save was queued, so the file only reappears if the
            // quit writes the profile again.
            File.Delete(profile);
            // Let go once the blocked quit has written the pedal's profile again.
            var release = Task.Run(() =>
            {
                // Waits at most 3 s for the file, then opens the gate either way so the held save
                // and the quit can carry on.
                SpinWait.SpinUntil(() => File.Exists(profile), 3000);
                gate.Set();
            });

            // Sends the quit down its editor path.
            Player.IsEditor = true;
            var watch = Stopwatch.StartNew();
            Application.Quit();
            Assert.Equal(PlayerExit.Quit, Player.Run(timeoutSeconds: 5));
            // The releasing task must have finished, with its gate.Set done, before the asserts
            // run.
            release.Wait();

            // Finishing under the 3 s timeout shows the quit waited for the held save to end
            // rather than being forced.
            Assert.True(watch.Elapsed.TotalSeconds < 3);
            Assert.True(File.Exists(profile));
            Assert.True(pedal.SavedCount > saved);
            Assert.True(device.disposed);
        }

        // A wheelbase that answers nothing until let go: it stays initializing.
        private sealed class HeldWheelbase : WheelbaseStandIn
        {
            public readonly ManualResetEventSlim Gate = new ManualResetEventSlim();

            protected override byte[] HandleReport(byte[] report)
            {
                // Every report is answered only after the gate opens; the 5 s cap still lets a
                // test that never sets the gate finish.
                Gate.Wait(5000);
                return base.HandleReport(report);
            }
        }

        [Fact]
        public void DeviceInitialisedAfterTheQuitTookTheDeviceListsBringsNoWheelAndIsDisposed()
        {
            var wheelbase = new HeldWheelbase();
            wheelbase.Nodes.Add(new SteeringWheelNodeStandIn());
            // The device counts as found once the wheelbase sits in the initializing list, and it
            // cannot leave that list while its gate is closed.
            BuildScene(3f, wheelbase, () => !GlobalDeviceManager.InitializingSimSportsDevices.IsEmpty);
            var device = GlobalDeviceManager.InitializingSimSportsDevices.Values.Single();

            Application.Quit();
            // Runs frames until the quit has emptied the initializing list, while the device is
            // still unfinished.
            RunUntil(() => GlobalDeviceManager.InitializingSimSportsDevices.IsEmpty);
            // Only now may the wheelbase answer, so its initialisation ends after the quit has
            // taken the lists.
            wheelbase.Gate.Set();
            WaitFor(() => device.Initialized);
            Assert.Equal(PlayerExit.Quit, Player.Run(timeoutSeconds: 5));

            Assert.True(device.disposed);
            // Neither list takes the late device back in.
            Assert.True(GlobalDeviceManager.ConnectedSimSportsDevices.IsEmpty && GlobalDeviceManager.InitializingSimSportsDevices.IsEmpty);
        }

        [Fact]
        public void QuitRunsRegisteredActionsInOrderWritesLogAndEndsLoop()
        {
            var log = BuildQuitScene(5f, 0f);
            var order = new List<int>();
            ApplicationQuitManager.AddApplicationQuitAction(() => order.Add(1));
            // A null action is accepted at registration and skipped when the actions run, as the
            // recorded order 1, 2 shows.
            ApplicationQuitManager.AddApplicationQuitAction(null);
            ApplicationQuitManager.AddApplicationQuitAction(() => order.Add(2));

            // A frame without a quit request must not start quitting.
            Player.RunFrame();
            Assert.False(ApplicationQuitManager.IsQuitting);
            Application.Quit();

            Assert.Equal(PlayerExit.Quit, Player.Run(timeoutSeconds: 4));
            Assert.Equal(new[] { 1, 2 }, order);
            Assert.True(ApplicationQuitManager.IsQuitting);
            Assert.Contains("--- Running Quit Actions ---", File.ReadAllText(log));
            // The test expects the quit to leave DebugManager.IsPlaying false.
            Assert.False(DebugManager.IsPlaying);
        }

        [Fact]
        public void QuitIsRefusedDuringFirmwareUpdateRunsOnceAndKeepsLockerForMinimumTime()
        {
            var log = BuildQuitScene(3f, 0.6f);
            var runs = 0;
            ApplicationQuitManager.AddApplicationQuitAction(() => runs++);

            SoftwareUpdateService.IsUpdatingFirmware = true;
            Application.Quit();
            // While a firmware update runs, the quit is refused: the loop is still going after 0.2
            // s, so Run returns Timeout and the flag stays false.
            Assert.Equal(PlayerExit.Timeout, Player.Run(timeoutSeconds: 0.2));
            Assert.False(ApplicationQuitManager.IsQuitting);
            SoftwareUpdateService.IsUpdatingFirmware = false;

            var watch = Stopwatch.StartNew();
            Application.Quit();
            Player.RunFrame();
            // A second request while the quit runs starts no second run; the routine's own quit passes.
            Application.Quit();
            Assert.Equal(PlayerExit.Quit, Player.Run(timeoutSeconds: 3));

            // The elapsed time must be at least the locker's 0.6 s minimum yet under the 3 s quit
            // timeout, and the log must show no forced quit.
            Assert.InRange(watch.Elapsed.TotalSeconds, 0.6, 2.5);
            // Quit was requested twice, but the action ran only once.
            Assert.Equal(1, runs);
            Assert.Contains("[ui] InputLocker.Root.active = true", ui);
            Assert.DoesNotContain("Force quit on timeout", File.ReadAllText(log));
        }
    }
}
