/*
 * Exercises LedMediatorMaster: which state it settles in, the idle effects, idle brightness kept
 * in LED profiles, and the colours sent to a pedal's LEDs. Build resets the player and global
 * data, optionally seeds the LedIdleMode preference, builds the core, pedal panel and LED scenes,
 * and by default forces full idle brightness before letting frames run. Plug, Swap and Change
 * alter the USB bus, wait for the scan and run a frame so the mediators can react. Assertions read
 * the current mediator state, which "Leds.Idle.*" objects are active, UI widgets, and the colours
 * a PedalStandIn received. Dispose restores focus and global data, then clears the bus.
 */
using System;
using System.Diagnostics;
using System.Linq;
using Assets.Race_Hub_Scripts.Services.SimData;
using Display.LED;
using Display.Profile;
using Display.ProfileCoreLogic;
using Host;
using Mediators.LedRendering;
using QuavaVex.Services;
using QuavaVex.SimSportsDevices;
using QuavaVex.SimSportsDevices.Manager;
using ServicesAndManagers;
using Stubs;
using Stubs.Devices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using static Tests.TestSetup;

namespace Tests
{
    public class LedTests : IDisposable
    {
        /// <summary>
        /// All enum values in declaration order; ActiveEffects checks each one, and one test
        /// compares this order with GetDeviceIdleEffects.
        /// </summary>
        private static readonly DeviceIdleModeEffect[] Effects = (DeviceIdleModeEffect[])Enum.GetValues(typeof(DeviceIdleModeEffect));

        public void Dispose()
        {
            // Focus and sim data are static and some tests change them, so they are put back
            // before the next test.
            Player.IsFocused = true;
            GlobalData.Initialize();
            UnplugAll();
        }

        // The LED scene on a reset player; idle < 0 leaves the idle setting unset. The "Default" LED profile
        // outlives a scene (static), so it is put back to full brightness.
        private static LedMediatorMaster Build(int idle = -1, bool fullBrightness = true)
        {
            // Player reset comes first, so the preference and scene that follow start from a clean
            // state.
            Player.Reset();
            Player.IsFocused = true;
            ApplicationQuitManager.IsQuitting = false;
            GlobalData.Initialize();
            // The preference is written before the scene is built, so the value is already there
            // when the scene starts.
            if (idle >= 0)
            {
                PlayerPrefs.SetInt("LedIdleMode", idle);
            }
            // An input locker minimum time of 0 avoids waits in the UI, and the quit timeout of 5
            // is what the quit test's time limit checks against.
            Scene.BuildCore(quitTimeoutSeconds: 5f, inputLockerMinTime: 0f);
            Scene.BuildPedalPanel();
            var master = Scene.BuildLeds();
            if (fullBrightness)
            {
                // Setting the value alone is not enough; ProfilesUpdated is called as well, so the
                // change reaches the mediators.
                LedMediatorMaster.IdleModeBrightness = 1f;
                LedMediatorMaster.ProfilesUpdated();
            }
            // Two frames let the mediators pick up the state they start in.
            Frames(2);
            return master;
        }

        private static void Frames(int count)
        {
            for (int i = 0; i < count; i++)
            {
                Player.RunFrame();
            }
        }

        // Plugs/unplugs stand-ins as the host does after WM_DEVICECHANGE and waits for the device event.
        private static void Change(Action bus, Func<bool> done)
        {
            // The bus is changed, then Scan waits until done holds, and one more frame lets the
            // LED mediators react to the device event.
            bus();
            Scan(done);
            Frames(1);
        }

        private static PedalStandIn Plug(byte ledLayout = 1)
        {
            // Waiting on pedalFound means the pedal mediator has taken the device, not merely that
            // USB saw it.
            var pedal = TestSetup.Plug(new PedalStandIn { LedLayout = ledLayout }, () => MediatorPedalsMaster.pedalFound);
            Frames(1);
            return pedal;
        }

        // Another pedal takes the old one's place in one scan (another path, so the scan sees a new device).
        private static PedalStandIn Swap(PedalStandIn old, byte ledLayout)
        {
            // The hash of the path becomes the device hash id, which the wait below compares, so
            // "2" added to the path makes it a distinct device.
            var pedal = new PedalStandIn(old.Path + "2") { LedLayout = ledLayout };
            Change(() =>
            {
                Usb.Detach(old);
                Usb.Attach(pedal);
            }, () => MediatorPedalsMaster.pedalFound && MediatorPedalsMaster.CurrentPedal.GetDeviceHashId() == pedal.Path.GetHashCode());
            return pedal;
        }

        /// <summary>
        /// An effect counts as shown when the object named "Leds.Idle." followed by its name is
        /// active.
        /// </summary>
        private static string[] ActiveEffects() => Effects.Where(e => Active("Leds.Idle." + e)).Select(e => e.ToString()).ToArray();

        private static void AssertPedalLeds(PedalStandIn pedal, int level)
        {
            // Every LED must reach the same grey level; 255 means full white and 0 means off.
            RunUntil(() => pedal.Leds.All(c => c.R == level && c.G == level && c.B == level));
        }

        private static LEDProfileManager Profiles => ProfileManagerHandler.LED;

        /// <summary>
        /// The profile sets only idleModeBrightness, so the tests can load brightness values one at
        /// a time.
        /// </summary>
        private static LEDProfile Profile(string id, float brightness) => new LEDProfile { id = id, serializablesSingle = new DefaultLEDSerializables { idleModeBrightness = brightness } };

        [Fact]
        public void IdleWithoutSimShowsChosenEffectAndLightsPedal()
        {
            // A pedal with LED layout 1 gets the Wave idle effect at full brightness, shown
            // through the pedals camera renderer.
            var master = Build((int)DeviceIdleModeEffect.Wave);
            var pedal = Plug();
            Assert.Equal(LedMediatorState.Idle, master.mediatorStateCurrent);
            Assert.Equal(new[] { "Wave" }, ActiveEffects());
            Assert.True(LedMediatorMaster.isRunning && LedMediatorMaster.RenderIdleMode);
            Assert.True(Scene.Find<CameraRenderer>("Leds.Camera.Pedals").enabled);
            AssertPedalLeds(pedal, 255);
        }

        [Fact]
        public void UnsetIdleSettingBecomesRandomAndSettingChangesSwitchEffect()
        {
            var master = Build();
            // An unset preference is stored as Random, and the effect actually shown is one of the
            // three concrete ones.
            Assert.Equal((int)DeviceIdleModeEffect.Random, PlayerPrefs.GetInt("LedIdleMode", -1));
            Assert.Equal(DeviceIdleModeEffect.Random, LedMediatorMaster.GetCurrentIdleEffect());
            Assert.Contains(Assert.Single(ActiveEffects()), new[] { "Breathing", "Wave", "Rainbow" });

            // A change made through SettingsManager takes effect after one frame, with no rebuild.
            SettingsManager.SetEnumSetting(RaceHubSettingsEnum.LedIdleMode, DeviceIdleModeEffect.Rainbow);
            Frames(1);
            Assert.Equal(new[] { "Rainbow" }, ActiveEffects());

            SettingsManager.SetEnumSetting(RaceHubSettingsEnum.LedIdleMode, DeviceIdleModeEffect.None);
            Frames(1);
            Assert.Empty(ActiveEffects());
            // None switches the master to IdleNoEffects rather than to Idle with nothing shown.
            Assert.Equal(LedMediatorState.IdleNoEffects, master.mediatorStateCurrent);
        }

        [Fact]
        public void BrightnessDragShowsPercentLetGoSavesDefaultProfileChangeReloadsWithoutSaving()
        {
            Build();
            var slider = Scene.Find<Slider>("Leds.IdleBrightness");
            var text = Scene.Find<TextMeshProUGUI>("Leds.IdleBrightness.Text");

            // While dragging, the text and live brightness follow the slider, but the current
            // profile still holds 1 until release.
            slider.value = 0.4f;
            Assert.Equal(("40%", 0.4f, 1f), (text.text, LedMediatorMaster.IdleModeBrightness, Profiles.GetCurrentProfile().serializablesSingle.idleModeBrightness));
            // Releasing the handle saves the value into the Default profile.
            Scene.Find<SliderHandler>("Leds.IdleBrightness").OnPointerUp(null);
            Assert.Equal(("Default", 0.4f), (Profiles.GetCurrentProfile().id, Profiles.GetCurrentProfile().serializablesSingle.idleModeBrightness));

            // Making another profile current loads its 0.7 into the slider, text and master
            // without saving it.
            Profiles.UpdateOrAddProfile(Profile("Other", 0.7f), true);
            Assert.Equal(("70%", 0.7f, 0.7f, "Other"), (text.text, slider.value, LedMediatorMaster.IdleModeBrightness, Profiles.GetCurrentProfile().id));
        }

        [Fact]
        public void CarAssistToggleSavesDefaultProfileWithCurrentBrightnessAsCurrent()
        {
            Build();
            Profiles.UpdateOrAddProfile(Profile("Other", 0.6f), true);

            // The car assist toggle saves Default with the brightness in use, 0.6 from "Other",
            // and makes it current at index 0.
            Scene.Find<Toggle>("Leds.CarAssists.Pedals").isOn = true;

            Assert.Equal(("Default", 0.6f, 0), (Profiles.GetCurrentProfile().id, Profiles.GetCurrentProfile().serializablesSingle.idleModeBrightness, Profiles.DefaultProfileIndex));
        }

        [Fact]
        public void OpenPanelStopsIdleEffectAndDisablesIdleMenuWithoutLedDeviceClosingRestartsIt()
        {
            var master = Build((int)DeviceIdleModeEffect.Breathing);
            // Opening the panel stops the effect; with no LED device plugged in, the idle menu is
            // also disabled.
            Click("Leds.Open");
            Frames(1);
            Assert.Equal(LedMediatorState.IdleNoEffects, master.mediatorStateCurrent);
            Assert.Empty(ActiveEffects());
            Assert.False(Scene.Find<Button>("Leds.IdleMenu").interactable);

            // Closing the panel restores the chosen effect.
            Click("Leds.Close");
            Frames(1);
            Assert.Equal(new[] { "Breathing" }, ActiveEffects());
        }

        [Fact]
        public void SubPanelOpenNotifiesOnlyItsMediator()
        {
            var master = Build((int)DeviceIdleModeEffect.Breathing);
            // The brightness sub-panel leaves the state at Idle, but the devices sub-panel
            // switches it to IdleNoEffects.
            Click("Leds.Brightness.Open");
            Frames(1);
            Assert.Equal(LedMediatorState.Idle, master.mediatorStateCurrent);

            Click("Leds.Devices.Open");
            Frames(1);
            Assert.Equal(LedMediatorState.IdleNoEffects, master.mediatorStateCurrent);
            // The sub-panel is closed so that the master is not left in a panel state.
            Click("Leds.Devices.Close");
        }

        [Fact]
        public void DevicePageShowsPedalLedsOrOverridePageAndFollowsPlugging()
        {
            Build();
            var pedal = Plug();
            Click("Leds.Open");
            Click("Leds.Devices.Open");
            // With an LED pedal, the menu page, pedal objects and pedal toggle show, while the
            // override page, wheelbase objects and device choice stay hidden.
            Assert.True(Active("Leds.Page.Menu") && Active("Leds.PedalsObjects") && Active("Leds.PedalsToggle"));
            Assert.False(Active("Leds.Page.Override") || Active("Leds.WheelbaseObjects") || Active("Leds.DeviceChoice"));
            Assert.Equal(new Vector3(0f, 0.25f, -1.5f), Scene.Find<GameObject>("Pedals.Model").transform.position);

            // Layout 0 is a pedal without LEDs, which switches the page to the override.
            Swap(pedal, 0);
            Assert.True(Active("Leds.Page.Override"));
            Assert.False(Active("Leds.Page.Menu") || Active("Leds.PedalsObjects") || Active("Leds.DeviceChoice.Visual"));
            Click("Leds.Devices.Close");
        }

        [Fact]
        public void PedalRemovedReadsAsNotConnectedToTheDevicePage()
        {
            Build();
            Plug();
            Click("Leds.Open");
            Click("Leds.Devices.Open");
            var device = MediatorPedalsMaster.CurrentPedal;

            // The first step of a discard: the event is handled before the dispose has run.
            GlobalDeviceManager.TryRemoveDevice(device.GetDeviceHashId(), out _);
            Frames(1);
            // The page must already read the pedal as gone after one frame, even though the device
            // object is still alive.
            Assert.True(Active("Leds.Page.Override"));
            // The device is disposed here by hand, since only the first step of the discard was
            // run.
            device.Dispose();
            Click("Leds.Devices.Close");
        }

        [Fact]
        public void WheelbasePluggedWithoutLedPedalLeavesThePedalsHidden()
        {
            Build();
            Click("Leds.Open");
            Click("Leds.Devices.Open");
            // The wheat is done once the wheelbase mediator holds an initialised wheelbase; with
            // no LED pedal plugged, the pedal parts stay hidden.
            Change(() => Usb.Attach(new WheelbaseStandIn()), () => WheelbaseDataMediator.GetCurrentSimSportsWheelbase() is { Initialized: true });
            Assert.True(Active("Leds.Page.Override"));
            Assert.False(Active("Leds.PedalsObjects") || Active("Leds.PedalsToggle"));
            Click("Leds.Devices.Close");
        }

        [Fact]
        public void DesiredStateFromCodeAndUiBecomesCurrent()
        {
            var master = Build((int)DeviceIdleModeEffect.Breathing);
            // The UI passes the state as an int; both this path and the static call below take
            // effect on the next frame.
            master.ChangeDesiredMediatorStateFromUI((int)LedMediatorState.Blank);
            Frames(1);
            Assert.Equal(LedMediatorState.Blank, master.mediatorStateCurrent);

            LedMediatorMaster.ChangeDesiredMediatorState(LedMediatorState.Idle);
            Frames(1);
            Assert.Equal(LedMediatorState.Idle, master.mediatorStateCurrent);
        }

        [Fact]
        public void LedQueriesAndFlagDemo()
        {
            var master = Build((int)DeviceIdleModeEffect.Wave);
            // Every enum value is offered as an idle effect.
            Assert.Equal(Effects, LedMediatorMaster.GetDeviceIdleEffects().Select(e => e.Key));
            Assert.Equal(DeviceIdleModeEffect.Wave, LedMediatorMaster.GetCurrentIdleEffect());
            // Invicta devices may show LED effects; Initium devices may not.
            Assert.True(LedMediatorMaster.CheckIfDeviceLEDEffectAllowed(SimDeviceClass.Invicta));
            Assert.False(LedMediatorMaster.CheckIfDeviceLEDEffectAllowed(SimDeviceClass.Initium));

            // Turning on the pedals' car assist toggle is reported for pedals only, not for the
            // wheelbase.
            Scene.Find<Toggle>("Leds.CarAssists.Pedals").isOn = true;
            Assert.True(LedMediatorMaster.GetDeviceAnyAssistsState(SimDeviceType.Pedal));
            Assert.False(LedMediatorMaster.GetDeviceAnyAssistsState(SimDeviceType.Wheelbase));

            master.SetFlagDemoState(true);
            Assert.True(master.GetFlagDemoState());
            // The queue is drained first, so the check below sees only what the demo logs.
            ErrorInformer.TakeQueuedLines();
            master.PlaySteeringWheelFlagDemo();
            Assert.Contains(ErrorInformer.TakeQueuedLines(), l => l.Contains("green flag demo"));
        }

        [Fact]
        public void IdleMenuButtonFollowsPluggedLedDevices()
        {
            Build();
            var button = Scene.Find<Button>("Leds.IdleMenu");
            // Only a pedal with LEDs enables the idle menu; swapping to layout 1 enables it, and
            // unplugging disables it again.
            var pedal = Plug(0);
            Assert.False(button.interactable);
            pedal = Swap(pedal, 1);
            Assert.True(button.interactable);
            Change(() => Usb.Detach(pedal), () => !MediatorPedalsMaster.pedalFound);
            Assert.False(button.interactable);
        }

        [Fact]
        public void QuitSendsDarkPedalFrameAndSetsQuitColourWithoutForceQuit()
        {
            var master = Build((int)DeviceIdleModeEffect.Breathing);
            var pedal = Plug();
            AssertPedalLeds(pedal, 255);
            var watch = Stopwatch.StartNew();
            // Player.Run must end with Quit within its limit of 10, and in under 5 seconds, so the
            // quit must not wait for the force-quit timer.
            Application.Quit();
            Assert.Equal(PlayerExit.Quit, Player.Run(timeoutSeconds: 10));
            Assert.True(watch.Elapsed.TotalSeconds < 5, "quit waited for the force-quit timer");
            Assert.True(master.hasSetColorOnQuit);
            // A dark frame reaches the pedal during quit, after the master has set its quit
            // colour.
            Assert.All(pedal.Leds, c => Assert.Equal(0, c.R + c.G + c.B));
        }

        [Fact]
        public void PedalFrameRenderedBeforeItsLedsShortenFitsThemAndRenderingGoesOn()
        {
            Build();
            var pedal = Plug();
            AssertPedalLeds(pedal, 255);
            var device = MediatorPedalsMaster.CurrentPedal;
            using (var gate = new System.Threading.ManualResetEventSlim())
            {
                device.analogService.AddDummyCommandToQueue(() => gate.Wait(5000));
                LedMediatorMaster.IdleModeBrightness = 0f;
                Frames(1);
                pedal.LedCount = 20;
                device.PedalGeneralFunctionsService.GetMechLayoutWithAction();
                gate.Set();
            }
            // The frame built for the old count must still be fitted to 20 LEDs and reach the
            // pedal dark.
            RunUntil(() => pedal.Leds.Take(20).All(c => c.R + c.G + c.B == 0));

            LedMediatorMaster.IdleModeBrightness = 1f;
            // Rendering continues afterwards, and the device model now holds exactly 20 LEDs.
            RunUntil(() => pedal.Leds.Take(20).All(c => c.R == 255));
            Assert.Equal(20, device.Leds.Count);
        }

        [Fact]
        public void StatePriorityIsQuittingGameFocusThenDesiredAndPedalFrameFollows()
        {
            var master = Build((int)DeviceIdleModeEffect.Breathing);
            var camera = Scene.Find<CameraRenderer>("Leds.Camera.Pedals");
            var pedal = Plug();
            // Runs one frame, then checks the state, whether the pedals camera renders, and the
            // LED level the pedal shows.
            void Expect(LedMediatorState state, bool render, int level)
            {
                Frames(1);
                Assert.Equal((state, render), (master.mediatorStateCurrent, camera.enabled));
                AssertPedalLeds(pedal, level);
            }
            master.ChangeDesiredMediatorStateFromUI((int)LedMediatorState.IdleNoEffects);
            // IdleNoEffects turns the camera off and leaves the pedal dark.
            Expect(LedMediatorState.IdleNoEffects, false, 0);
            Player.IsFocused = false;
            // Losing focus overrides the desired state with Background, which lights the pedal at
            // 255.
            Expect(LedMediatorState.Background, false, 255);
            GlobalData.SimRunning = Sim_ID.UdpTelemetry;
            GlobalData.ConnectionInfo = ConnectionState.Connected;
            // A connected sim overrides the focus state with Game, and the camera renders.
            Expect(LedMediatorState.Game, true, 255);
            ApplicationQuitManager.IsQuitting = true;
            // Quitting overrides everything and darkens the pedal.
            Expect(LedMediatorState.Quitting, false, 0);

            ApplicationQuitManager.IsQuitting = false;
            GlobalData.Initialize();
            LedMediatorMaster.ChangeDesiredMediatorState(LedMediatorState.Idle);
            SettingsManager.SetEnumSetting(RaceHubSettingsEnum.LedIdleMode, DeviceIdleModeEffect.None);
            // Idle desired with effect None while unfocused settles in Blank, not Background.
            Expect(LedMediatorState.Blank, false, 0);
            Player.IsFocused = true;
            // With focus back, the same settings give IdleNoEffects.
            Expect(LedMediatorState.IdleNoEffects, false, 0);
        }

        [Fact]
        public void ProfileWithoutBrightnessKeepsItAndSavedDefaultIsLoadedAtNextStart()
        {
            Build();
            // The slide ends with release, which saves 0.3 into Default.
            Slide("Leds.IdleBrightness", 0.3f);
            // Neither a profile without brightness data nor one holding NaN changes the brightness
            // in use.
            Profiles.UpdateOrAddProfile(new LEDProfile { id = "Empty" }, true);
            Profiles.UpdateOrAddProfile(Profile("Unset", float.NaN), true);
            Assert.Equal(0.3f, LedMediatorMaster.IdleModeBrightness);

            // The live value is reset and the scene rebuilt without forcing full brightness, so
            // only the saved Default profile can bring back 0.3.
            LedMediatorMaster.IdleModeBrightness = 1f;
            Build(fullBrightness: false);
            Assert.Equal(("Default", 0.3f, 0.3f), (Profiles.GetCurrentProfile().id, LedMediatorMaster.IdleModeBrightness, Scene.Find<Slider>("Leds.IdleBrightness").value));
        }
    }
}
