/*
 * Drives the pedals panel from start to finish. Each test rebuilds the scene through Build and
 * attaches a PedalStandIn through Plug. It then clicks buttons, flips toggles and drags sliders,
 * and runs player frames until the device fields, the panel text or the profile XML on disk show
 * the expected state. Device work goes through the current pedal's analog service queue, so
 * RunUntil and Fence are how a test waits for queued commands and for the frames that pass their
 * results to the UI. Build sets _log and _master, so it must run before Plug, Maps or any range
 * lookup. Dispose detaches every device, so nothing carries into the next test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using AwesomeCharts;
using Host;
using Mediators.Pedals;
using QuavaVex.Services.SoftwareUpdate;
using QuavaVex.SimSportsDevices.Devices.Pedals;
using Race_Hub_Scripts.SimSportsDevices.DataObjects.Pedals;
using Race_Hub_Scripts.SimSportsDevices.XML.Pedals;
using ServicesAndManagers;
using ServicesAndManagers.ProfileManagers;
using Stubs.Devices;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using static Tests.TestSetup;

namespace Tests
{
    public class PedalPanelTests : IDisposable
    {
        /// <summary>
        /// Console output captured by Build. Tests search it for the mediator's failure and
        /// fallback messages.
        /// </summary>
        private StringWriter _log;
        /// <summary>
        /// The master mediator returned when the panel is built. Range info, IsSaving and the
        /// private maps field are read from it.
        /// </summary>
        private MediatorPedalsMaster _master;

        /// <summary>
        /// xUnit makes a new instance for each test and calls Dispose afterwards, so every test
        /// ends with all devices detached, even one that fails partway.
        /// </summary>
        public void Dispose() => UnplugAll();

        // A stand-in whose echo of the calibration mode and in-progress flag is wrong, as a faulty pedal's would be.
        private class WrongEchoPedal : PedalStandIn
        {
            /// <summary>
            /// For a report whose bytes 1 and 2 match the checked values, the low bit of byte 3 in
            /// the normal reply is flipped, so an echoed 0 returns as 1 and a 1 as 0. Every other
            /// report is answered unchanged.
            /// </summary>
            protected override byte[] HandleReport(byte[] report)
            {
                byte[] reply = base.HandleReport(report);
                if (report[1] == 0x30 && report[2] is 0x11 or 0x12)
                {
                    reply[3] ^= 1;
                }
                return reply;
            }
        }

        // The pedals panel on a reset player, the console captured; open = the panel and its calibration sub-panel
        // shown, as the host starts.
        private void Build(bool open = true)
        {
            // Captured before the scene is built, so messages written during building are also in
            // _log.
            _log = CaptureConsole();
            Player.Reset();
            Scene.BuildCore(inputLockerMinTime: 0f);
            Scene.Add<SoftwareUpdateManager>("SoftwareUpdateManager");
            _master = Scene.BuildPedalPanel();
            Player.RunFrame();
            // Tests that check the opening steps themselves pass open: false and click only what
            // they need.
            if (open)
            {
                Click("Pedals.Open");
                Click("Pedals.Calibration.Open");
            }
        }

        private static PedalStandIn Plug(PedalStandIn device = null, Action<PedalStandIn> configure = null)
        {
            device ??= new PedalStandIn();
            // configure runs before the device is attached, so the values the panel reads on
            // discovery are the configured ones. For example, DeadzoneMin[0] = 7 shows as "7%"
            // straight after Plug returns.
            configure?.Invoke(device);
            // Returns only once the master reports a pedal found. The device passed in may be one
            // used earlier; ProfilesAreStoredAndFoundAgainByTheGameProfileId reattaches the same
            // object.
            return TestSetup.Plug(device, () => MediatorPedalsMaster.pedalFound);
        }

        // Everything queued on the pedal before this has run, and the frames after it have handed the results on.
        private static void Fence()
        {
            var done = false;
            // Commands on the analog service run in queue order, so when this no-op sets done,
            // everything queued earlier has finished. The extra frame then lets the panel pick up
            // their results. It needs a current pedal, so call it only after Plug.
            MediatorPedalsMaster.CurrentPedal.analogService.AddDummyCommandToQueue(() => done = true);
            RunUntil(() => done);
            Player.RunFrame();
        }

        /// <summary>
        /// Reads the horizontal anchor of a named RectTransform: anchorMax when max is true,
        /// anchorMin otherwise. Bars and markers are placed by anchors, so 0.5 means halfway
        /// across.
        /// </summary>
        private static float X(string name, bool max) => (max ? Scene.Find<RectTransform>(name).anchorMax : Scene.Find<RectTransform>(name).anchorMin).x;

        /// <summary>
        /// Setting isOn on a Unity Toggle raises its value-changed event, just as a click would.
        /// </summary>
        private static void Flip(string toggle) => Scene.Find<Toggle>(toggle).isOn = !Scene.Find<Toggle>(toggle).isOn;

        /// <summary>
        /// The folder is built with backslashes. Swapping them for the platform separator keeps the
        /// path valid on any OS. The file name is the guid followed by ".xml".
        /// </summary>
        private static string ProfilePath(Guid guid) =>
            (SoftwareUpdateService.GetWinUserDataPath() + "Profiles\\Pedals\\").Replace('\\', Path.DirectorySeparatorChar) + guid + ".xml";

        private static SimSportsPedalProfileXML ReadProfile(Guid guid)
        {
            using FileStream stream = File.OpenRead(ProfilePath(guid));
            // Reads back the profile as written to disk, so tests check the stored values rather
            // than the in-memory state.
            return (SimSportsPedalProfileXML)new XmlSerializer(typeof(SimSportsPedalProfileXML)).Deserialize(stream);
        }

        /// <summary>
        /// Reads the private mediatorPedalMaps field by reflection. It is only valid after Build
        /// has set _master.
        /// </summary>
        private MediatorPedalMaps Maps => (MediatorPedalMaps)Scene.FindField(typeof(MediatorPedalsMaster), "mediatorPedalMaps").GetValue(_master);

        [Fact]
        public void PanelEnableWaitsForThePedalAndDisableStopsLiveInput()
        {
            Build();
            var device = Plug(configure: d => d.DeadzoneMin[0] = 7);
            Assert.Equal("7%", Text("Pedals.Throttle.InnerDeadzone.Text"));
            device.Press(0, 0.5);
            // With a 7% inner deadzone, a half press reads 46%, not 50%.
            RunUntil(() => Text("Pedals.Throttle.InputValue") == "46%");

            Click("Pedals.Close");
            device.Press(0, 1);
            // With the panel closed, a full press followed by a Fence still leaves the text at
            // 46%. Reopening the panel resumes the live reading up to 100%.
            Fence();
            Assert.Equal("46%", Text("Pedals.Throttle.InputValue"));
            Click("Pedals.Open");
            RunUntil(() => Text("Pedals.Throttle.InputValue") == "100%");
        }

        [Fact]
        public void PedalPressMovesBarDeadzoneAreasPercentTextAndMapPoint()
        {
            Build();
            var device = Plug(configure: d =>
            {
                d.DeadzoneMin[0] = 10;
                d.DeadzoneMax[0] = 10;
            });
            device.Press(0, 0.5);
            // With 10% deadzones at both ends, a half press reads 50%, the middle of the usable 10
            // to 90 span.
            RunUntil(() => Text("Pedals.Throttle.InputValue") == "50%");
            // Area0 runs from the inner deadzone edge (0.1) to the pressed position (0.5). Area1
            // ends at 0.1. At full press, Area2 covers 0.9 to 1. The map marker follows the shown
            // 50%.
            Assert.Equal(0.1, X("Pedals.Throttle.Area0", false), 3);
            Assert.Equal(0.5, X("Pedals.Throttle.Area0", true), 3);
            Assert.Equal(0.1, X("Pedals.Throttle.Area1", true), 3);
            Assert.Equal(0.5, X("Pedals.Throttle.Map.Marker", false), 3);

            device.Press(0, 1);
            RunUntil(() => Text("Pedals.Throttle.InputValue") == "100%");
            Assert.Equal(0.9, X("Pedals.Throttle.Area2", false), 3);
            Assert.Equal(1, X("Pedals.Throttle.Area2", true), 3);
        }

        [Fact]
        public void ClutchConnectAndDisconnectShowAndHideClutchBarAndMap()
        {
            Build();
            var device = Plug();
            Assert.True(Active("Pedals.Clutch.Bar") && Active("Pedals.Clutch.Map"));
            // The clutch flag is taken from the device as frames run. Clearing it hides both the
            // bar and the map; setting it shows them again.
            device.ClutchConnected = false;
            RunUntil(() => !Active("Pedals.Clutch.Bar") && !Active("Pedals.Clutch.Map"));
            device.ClutchConnected = true;
            RunUntil(() => Active("Pedals.Clutch.Bar") && Active("Pedals.Clutch.Map"));
        }

        [Fact]
        public void ModeToggleSwitchesPedalSavesDimsCalibrateButtonsAndHidesDeadzoneSliders()
        {
            Build();
            var device = Plug();
            int saved = device.SavedCount;
            Flip("Pedals.AutomaticCalibration");
            // One flip must reach the device as mode 1, change the mediator to Automatic and cause
            // exactly one save before the UI is checked.
            RunUntil(() => device.CalibrationMode == 1 && MediatorPedalsMaster.CurrentPedal.CalibrationMode == PedalCalibrationModeType.Automatic &&
                           device.SavedCount == saved + 1);
            // In automatic mode the brake's calibrate buttons drop to alpha 0.2 and are not
            // clickable, and both deadzone sliders are hidden. Flipping back restores alpha 1 and
            // the sliders.
            Assert.Equal(0.2f, Scene.Find<CanvasGroup>("Pedals.Brake.Buttons").alpha);
            Assert.False(Scene.Find<CanvasGroup>("Pedals.Brake.Buttons").interactable);
            Assert.False(Active("Pedals.Brake.InnerDeadzone") || Active("Pedals.Brake.OuterDeadzone"));

            Flip("Pedals.AutomaticCalibration");
            RunUntil(() => device.CalibrationMode == 0 && device.SavedCount == saved + 2);
            Assert.Equal(1f, Scene.Find<CanvasGroup>("Pedals.Brake.Buttons").alpha);
            Assert.True(Active("Pedals.Brake.InnerDeadzone") && Active("Pedals.Brake.OuterDeadzone"));
        }

        [Fact]
        public void DeadzoneSliderAt60IsHeldAt45OnDeviceAndSliderAndSaved()
        {
            Build();
            var device = Plug();
            int saved = device.SavedCount;
            // A slider value of 0.6 asks for 60%, but the device byte, the slider and its text all
            // end at 45, followed by one save.
            Slide("Pedals.Throttle.InnerDeadzone", 0.6f);
            RunUntil(() => device.DeadzoneMin[0] == 45 && device.SavedCount == saved + 1);
            Assert.Equal(0.45f, Scene.Find<Slider>("Pedals.Throttle.InnerDeadzone").value);
            Assert.Equal("45%", Text("Pedals.Throttle.InnerDeadzone.Text"));
        }

        [Fact]
        public void PanelOpenShowsStoredDeadzonesClutchStateAndBrakeMaximum()
        {
            Build();
            Plug(configure: d =>
            {
                d.DeadzoneMin[1] = 12;
                d.DeadzoneMax[1] = 5;
                d.CalibrationMax[1] = 32768;
                d.ClutchConnected = false;
            });
            // The device's whole percents appear divided by 100: 12 becomes slider value 0.12 and
            // 5 becomes 0.05.
            Assert.Equal(0.12f, Scene.Find<Slider>("Pedals.Brake.InnerDeadzone").value);
            Assert.Equal(0.05f, Scene.Find<Slider>("Pedals.Brake.OuterDeadzone").value);
            Assert.Equal("12%", Text("Pedals.Brake.InnerDeadzone.Text"));
            Assert.Equal("5%", Text("Pedals.Brake.OuterDeadzone.Text"));
            Assert.Equal("50 bar", Text("Pedals.Brake.SubTitle"));
            Assert.False(Active("Pedals.Clutch.Bar"));
        }

        [Fact]
        public void ManualCalibrationWritesMinWithPaddingAndMaxSavesAndCancelRestoresBars()
        {
            Build();
            var device = Plug();
            int saved = device.SavedCount;
            Click("Pedals.Brake.Calibrate");
            // The brake shows its pressure while calibrating: "6" is the pedal at rest, 92 % of the load cell fully pressed.
            RunUntil(() => device.CalibrationInProgress && Text("Pedals.Brake.InputSliderValue") == "6");
            // While calibrating, the button reads "Complete" but stays disabled until the pedal
            // has moved far enough. Cancel appears and the other pins' bars dim to alpha 0.2.
            Assert.Equal("Complete", Text("Pedals.Brake.Calibrate.Text"));
            Assert.False(Scene.Find<Button>("Pedals.Brake.Calibrate").interactable);
            Assert.True(Active("Pedals.Brake.Cancel"));
            Assert.Equal(0.2f, Scene.Find<CanvasGroup>("Pedals.Throttle.Bar.Group").alpha);

            device.Press(1, 1);
            RunUntil(() => Text("Pedals.Brake.InputSliderValue") == "92" && Scene.Find<Button>("Pedals.Brake.Calibrate").interactable);
            Click("Pedals.Brake.Calibrate");
            // Completing clears the device's in-progress flag and saves once. The stored minimum
            // is the rest reading plus 655, and the maximum is the full reading.
            RunUntil(() => !device.CalibrationInProgress && device.SavedCount == saved + 1);
            Assert.Equal((ushort)(PedalStandIn.SensorRest + 655), device.CalibrationMin[1]);
            Assert.Equal(PedalStandIn.SensorFull, device.CalibrationMax[1]);

            // Cancel restores every pin: full alpha on the bars, cancel buttons hidden and inner
            // deadzone sliders shown again.
            Click("Pedals.Brake.Cancel");
            RunUntil(() => Text("Pedals.Brake.Calibrate.Text") == "Calibrate");
            Assert.All(new[] { "Throttle", "Brake", "Clutch" }, pin =>
            {
                Assert.Equal(1f, Scene.Find<CanvasGroup>($"Pedals.{pin}.Bar.Group").alpha);
                Assert.False(Active($"Pedals.{pin}.Cancel"));
                Assert.True(Active($"Pedals.{pin}.InnerDeadzone"));
            });
        }

        [Fact]
        public void CalibrationSubPanelMovesPedalModelToFixedPose()
        {
            Build(open: false);
            Click("Pedals.Calibration.Open");
            // Only the sub-panel is opened here, and the model position is checked straight after
            // the click with no frame run.
            Assert.Equal(new Vector3(0f, 0.25f, -1.5f), Scene.Find<GameObject>("Pedals.Model").transform.position);
        }

        [Fact]
        public void OpeningThePanelAppliesTheStoredProfileSilently()
        {
            var guid = Guid.NewGuid();
            var throttle = new PedalMapDataXML().GetLineEntries();
            // Takes the default throttle entries, raises the one at index 5 to 30 and writes the
            // result as the stored profile.
            throttle[5].Value = 30;
            Directory.CreateDirectory(Path.GetDirectoryName(ProfilePath(guid)));
            // Written before Build, so the file already exists when a pedal reporting this guid is
            // discovered.
            using (FileStream stream = File.Create(ProfilePath(guid)))
            {
                new XmlSerializer(typeof(SimSportsPedalProfileXML)).Serialize(stream, new SimSportsPedalProfileXML
                {
                    guid = guid, pedalMapToggleState = true, throttleMapData = PedalMapDataXML.FromLineEntries(throttle),
                    brakeMapData = new PedalMapDataXML(), clutchMapData = new PedalMapDataXML()
                });
            }

            Build();
            var device = Plug(configure: d => d.ProfileId = guid);
            // The stored toggle state and curve reach the UI (Point50 reads 0.3), and the maps
            // group's CanvasGroup is left disabled.
            Assert.True(Scene.Find<Toggle>("Pedals.MapsToggle").isOn);
            Assert.False(Scene.Find<CanvasGroup>("Pedals.Maps.Group").enabled);
            Assert.True(Scene.Find<Slider>("Pedals.Throttle.Map.Point50").interactable);
            Assert.Equal(0.3f, Scene.Find<Slider>("Pedals.Throttle.Map.Point50").value, 4);
            // After the queue drains, the device has no curve active and still holds 50 at index
            // 5. Applying the stored profile on open sends nothing to the pedal.
            Fence();
            Assert.DoesNotContain(true, device.CurveActive);
            Assert.Equal(50, device.Curve[0][5]);
        }

        [Fact]
        public void DraggingAGraphPointSendsTheCurveAndLetGoSavesAndWarns()
        {
            Build();
            var device = Plug();
            // Set one ahead, because turning the maps on causes a save of its own.
            int saved = device.SavedCount + 1;
            Flip("Pedals.MapsToggle");
            RunUntil(() => device.CurveActive.All(x => x) && device.SavedCount == saved);
            // With letGo false the point is dragged but not released. The curve is sent (index 10
            // becomes 90), but the save count does not move.
            Slide("Pedals.Brake.Map.Point100", 0.9f, letGo: false);
            RunUntil(() => device.Curve[1][10] == 90);
            Fence();
            Assert.Equal(saved, device.SavedCount);

            // Releasing at 0.8 sends 80 and saves. Afterwards only the brake's maps warning shows,
            // and the file holds 80 at index 10.
            Slide("Pedals.Brake.Map.Point100", 0.8f);
            RunUntil(() => device.Curve[1][10] == 80 && device.SavedCount == saved + 1);
            RunUntil(() => Active("Pedals.Brake.MapsWarning"));
            Assert.False(Active("Pedals.Throttle.MapsWarning"));
            Assert.Equal(80f, ReadProfile(device.ProfileId).brakeMapData.values[10]);
        }

        [Fact]
        public void MapsToggleSwitchesCurvesOnEveryPinAndSavesAfterTheQueue()
        {
            Build();
            var device = Plug();
            int saved = device.SavedCount;
            Flip("Pedals.MapsToggle");
            // The toggle's save is counted only after curves on every pin are switched, so
            // CurveActive is all true once the count rises.
            RunUntil(() => device.SavedCount == saved + 1);
            Assert.True(device.CurveActive.All(x => x));
            Assert.False(Scene.Find<CanvasGroup>("Pedals.Maps.Group").enabled);
            Assert.True(ReadProfile(device.ProfileId).pedalMapToggleState);

            Flip("Pedals.MapsToggle");
            RunUntil(() => device.SavedCount == saved + 2);
            Assert.DoesNotContain(true, device.CurveActive);
            Assert.True(Scene.Find<CanvasGroup>("Pedals.Maps.Group").enabled);
            // With maps off, the group's CanvasGroup is enabled again and Point0 is not
            // interactable.
            Assert.False(Scene.Find<Slider>("Pedals.Brake.Map.Point0").interactable);
        }

        [Fact]
        public void CurveDataForProfileCodeIsSortedClampedAndConverted()
        {
            Build();
            // Entries given out of order and outside 0 to 100 come back sorted by position, with
            // -5 raised to 0 and 120 lowered to 100.
            Maps.SetLineChartEntries(PedalPin.Brake, new List<LineEntry> { new LineEntry(100, 120), new LineEntry(0, -5), new LineEntry(50, 40) });
            var entries = Maps.GetLineChartEntries(PedalPin.Brake);
            Assert.Equal(new[] { 0f, 50f, 100f }, entries.Select(e => e.Position));
            Assert.Equal(new[] { 0f, 40f, 100f }, entries.Select(e => e.Value));
            Assert.Equal(0.4f, Scene.Find<Slider>("Pedals.Brake.Map.Point10").value, 4);
            // Percent values are scaled to the ushort range: 40 becomes 0.4 × 65535 = 26214, and
            // 100 becomes 65535.
            Assert.Equal(new ushort[] { 0, 26214, 65535 }, Maps.GetPedalMapDataFromUiData(entries, 3));
            // Setting chart entries alone leaves the maps toggle off.
            Assert.False(Maps.GetPedalMapsToggleState());
        }

        [Fact]
        public void RangeInfoComesFromTheVariantTablesOrTheDefaultWithAnError()
        {
            Build();
            Plug(configure: d =>
            {
                // With these Positions and BrakeVariant values, brake and clutch find table
                // entries and nothing is logged. Throttle has none, so it falls back to 0 to 100
                // with a needed span of 10 and logs the message.
                d.Positions[0] = 9;
                d.BrakeVariant = (byte)PedalBrakeVariant.BrakeVariantInitiumHall;
            });
            Assert.Equal(new PedalCalibrationRangeInfo { CalibrationRangeMin = 0f, CalibrationRangeMax = 1f, CalibrationRangeNeeded = 13107f },
                _master.GetPedalPinRangeInfo(PedalPin.Brake));
            Assert.Equal(0.02f, _master.GetPedalPinRangeInfo(PedalPin.Clutch).CalibrationRangeMin);
            Assert.DoesNotContain("not found in cal data", _log.ToString());

            Assert.Equal(new PedalCalibrationRangeInfo { CalibrationRangeMin = 0f, CalibrationRangeMax = 100f, CalibrationRangeNeeded = 10f },
                _master.GetPedalPinRangeInfo(PedalPin.Throttle));
            Assert.Contains("Pedal variant Throttle not found in cal data. Using default data.", _log.ToString());
            // Calibration still starts on the throttle using the fallback range.
            Click("Pedals.Throttle.Calibrate");
            RunUntil(() => Text("Pedals.Throttle.Calibrate.Text") == "Complete");
        }

        [Fact]
        public void SaveWritesProfileFileAndFlashAndClearsIsSavingWhenDone()
        {
            Build();
            var device = Plug();
            int saved = device.SavedCount;
            MediatorPedalsMaster.SaveSettingsToCurrentPedal();
            // IsSaving is true as soon as the call returns and clears only after the device save
            // ends. The first save gives the pedal a non-empty profile id, which the mediator and
            // the written file then share.
            Assert.True(_master.IsSaving);
            RunUntil(() => !_master.IsSaving);
            Assert.Equal(saved + 1, device.SavedCount);
            Assert.NotEqual(Guid.Empty, device.ProfileId);
            Assert.Equal(device.ProfileId, MediatorPedalsMaster.CurrentPedal.currentProfileGuid);
            Assert.Equal(device.ProfileId, ReadProfile(device.ProfileId).guid);
        }

        [Fact]
        public void SavesBeforeThePedalEchoesItsNewProfileIdGoToOneProfile()
        {
            Build();
            var device = Plug();
            string folder = Path.GetDirectoryName(ProfilePath(Guid.Empty));
            // A folder that does not exist yet counts as zero files.
            int files = Directory.Exists(folder) ? Directory.GetFiles(folder).Length : 0;
            using (var gate = new System.Threading.ManualResetEventSlim())
            {
                // The queued Wait blocks the pedal's queue, so both saves are requested before
                // either reaches the device or the pedal reports its new id. Set releases it; Wait
                // would also stop after 5000 ms.
                MediatorPedalsMaster.CurrentPedal.analogService.AddDummyCommandToQueue(() => gate.Wait(5000));
                MediatorPedalsMaster.SaveSettingsToCurrentPedal();
                MediatorPedalsMaster.SaveSettingsToCurrentPedal();
                gate.Set();
            }
            RunUntil(() => !_master.IsSaving);

            // Both saves land in a single new file, named by the id the pedal ends up with.
            Assert.Equal(files + 1, Directory.GetFiles(folder).Length);
            Assert.Equal(device.ProfileId, ReadProfile(device.ProfileId).guid);
        }

        [Fact]
        public void ProfilesAreStoredAndFoundAgainByTheGameProfileId()
        {
            Build();
            var device = Plug();
            // No profile is stored for an empty guid, and the default profile for this pedal has a
            // fixed guid.
            Assert.Null(PedalProfileManager.GetProfile(Guid.Empty));
            Assert.Equal(Guid.Parse("6f1d4c52-3a8e-4b07-9d21-5c0e8a7b3f10"),
                PedalProfileManager.GetDefaultProfileForPedal(MediatorPedalsMaster.CurrentPedal).guid);
            int saved = device.SavedCount;
            Flip("Pedals.MapsToggle");
            RunUntil(() => device.SavedCount == saved + 1);
            Slide("Pedals.Throttle.Map.Point50", 0.25f);
            RunUntil(() => device.SavedCount == saved + 2);
            Guid guid = device.ProfileId;
            // The same device object is reattached after a rebuild and keeps its ProfileId. The
            // mediator takes that id and restores the toggle and the 0.25 point from the file.
            UnplugAll();

            Build();
            Plug(device);
            Assert.Equal(guid, MediatorPedalsMaster.CurrentPedal.currentProfileGuid);
            Assert.True(PedalProfileManager.GetProfile(guid).pedalMapToggleState);
            Assert.True(Scene.Find<Toggle>("Pedals.MapsToggle").isOn);
            Assert.Equal(0.25f, Scene.Find<Slider>("Pedals.Throttle.Map.Point50").value, 4);
        }

        [Fact]
        public void PedalWithoutStoredProfileShowsTheDefaultCurvesNotTheLastPedals()
        {
            Build();
            var device = Plug();
            int saved = device.SavedCount;
            Flip("Pedals.MapsToggle");
            Slide("Pedals.Throttle.Map.Point50", 0.25f);
            RunUntil(() => device.SavedCount == saved + 2);
            Stubs.Usb.Detach(device);
            // Frames run until the master reports no pedal, so the next Plug is a fresh discovery.
            Scan(() => !MediatorPedalsMaster.pedalFound);

            // A new device with no stored profile shows the toggle off and Point50 at 0.5, not the
            // state left by the previous pedal.
            Plug();
            Assert.False(Scene.Find<Toggle>("Pedals.MapsToggle").isOn);
            Assert.Equal(0.5f, Scene.Find<Slider>("Pedals.Throttle.Map.Point50").value, 4);
        }

        [Fact]
        public void PercentTextIsWholeExceptJustInsideTheEnds()
        {
            Build();
            var device = Plug();
            // Whole percents are cut down, not rounded: 0.256 shows "25%". A reading just above 0
            // shows "0.1%" and one just below full shows "99.9%", so neither reads as an end
            // value.
            foreach (var (press, text) in new[] { (0.0004, "0.1%"), (0.9995, "99.9%"), (0.256, "25%"), (1.0, "100%"), (0.0, "0%") })
            {
                device.Press(0, press);
                RunUntil(() => Text("Pedals.Throttle.InputValue") == text);
            }
            Assert.Equal(0.05f, NormalizationUtil.GetNormalizedValue(5, 0, 100));
            // 5 in 0 to 100 normalises to 0.05. GetRawValue places 0.5 within 0.1 to 0.9 at 0.1 +
            // 0.5 × 0.8 = 0.5.
            Assert.Equal(0.5f, NormalizationUtil.GetRawValue(0.5f, 0.1f, 0.9f), 5);
        }

        [Fact]
        public void DeadzoneLetGoSavesOnlyWhenTheValueDiffersFromTheLastSaved()
        {
            Build();
            var device = Plug();
            int saved = device.SavedCount;
            // Releasing at 0 matches the stored 0, so no save follows. 0.9 is held at 45 and
            // saved. 0.45 then matches 45, so nothing is saved. Returning to 0 saves again.
            Slide("Pedals.Brake.OuterDeadzone", 0f);
            Fence();
            Assert.Equal(saved, device.SavedCount);

            Slide("Pedals.Brake.OuterDeadzone", 0.9f);
            RunUntil(() => device.DeadzoneMax[1] == 45 && device.SavedCount == saved + 1);
            Slide("Pedals.Brake.OuterDeadzone", 0.45f);
            Fence();
            Assert.Equal(saved + 1, device.SavedCount);
            Slide("Pedals.Brake.OuterDeadzone", 0f);
            RunUntil(() => device.DeadzoneMax[1] == 0 && device.SavedCount == saved + 2);
        }

        [Fact]
        public void CompleteStaysDisabledUntilTheNeededSpanIsReached()
        {
            Build();
            var device = Plug();
            Click("Pedals.Brake.Calibrate");
            RunUntil(() => Text("Pedals.Brake.InputSliderValue") == "6");
            // A 0.2 press shows "23", and Complete stays disabled. Clicking it anyway leaves the
            // device minimum at the rest reading. A 0.3 press is enough to enable it.
            device.Press(1, 0.2);
            RunUntil(() => Text("Pedals.Brake.InputSliderValue") == "23");
            Assert.False(Scene.Find<Button>("Pedals.Brake.Calibrate").interactable);
            Click("Pedals.Brake.Calibrate");
            Fence();
            Assert.Equal(PedalStandIn.SensorRest, device.CalibrationMin[1]);

            device.Press(1, 0.3);
            RunUntil(() => Scene.Find<Button>("Pedals.Brake.Calibrate").interactable);
        }

        [Fact]
        public void ModeFollowsTheDeviceEchoAndFeatureSupport()
        {
            Build();
            // A device already in mode 1 shows the toggle on and the automatic calibration visual.
            Plug(configure: d => d.CalibrationMode = 1);
            Assert.True(Scene.Find<Toggle>("Pedals.AutomaticCalibration").isOn);
            Assert.True(Active("Pedals.AutomaticCalibration.Visual"));
            UnplugAll();

            Build();
            // With flipped echoes, starting calibration logs a failure and the button stays
            // "Calibrate". Setting Automatic also logs a failure, and the mediator stays Manual.
            var device = Plug(new WrongEchoPedal());
            Click("Pedals.Throttle.Calibrate");
            RunUntil(() => _log.ToString().Contains("Failed to set pedals calibration in progress"));
            Assert.Equal("Calibrate", Text("Pedals.Throttle.Calibrate.Text"));
            Flip("Pedals.AutomaticCalibration");
            RunUntil(() => _log.ToString().Contains("Set Pedal Calibration mode failed - returned mode was Manual instead of Automatic."));
            Assert.Equal(PedalCalibrationModeType.Manual, MediatorPedalsMaster.CurrentPedal.CalibrationMode);
            UnplugAll();

            Build();
            // With DateFirmware set, the automatic calibration visual is hidden. Calibrate
            // switches to "Complete" at once, with no frame run, and the device's in-progress flag
            // stays false.
            device = Plug(configure: d => d.DateFirmware = true);
            Assert.False(Active("Pedals.AutomaticCalibration.Visual"));
            Click("Pedals.Throttle.Calibrate");
            Assert.Equal("Complete", Text("Pedals.Throttle.Calibrate.Text"));
            Assert.False(device.CalibrationInProgress);
        }
    }
}
