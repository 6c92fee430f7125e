/*
 * Builds in code the objects, components and serialized field values Unity would otherwise load,
 * and registers each object under a name, ignoring case, that Program's commands use to find
 * buttons, sliders, toggles and fields. Add makes an inactive object, fills its component's fields
 * by reflection through Set, then activates it, so the values are in place before the object goes
 * active; Slider, ToggleButton and the LED objects keep the same order by hand. BuildAll adds the
 * core services first, then the localizer, game data, pedal panel, LED panel and update objects.
 * PanelButtons gives each panel Open and Close buttons whose listeners show or hide it and tell
 * its master mediator.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Display.LED;
using Display.Profile;
using Handlers.Pedals;
using Mediators;
using Mediators.LED;
using Mediators.LedRendering;
using Mediators.Pedals;
using QuavaVex;
using QuavaVex.MenuHandling.DialogBoxes;
using QuavaVex.SimSportsDevices;
using QuavaVex.SimSportsDevices.Devices.Pedals;
using Race_Hub_Scripts.SimSportsDevices.DataObjects;
using Race_Hub_Scripts.SimSportsDevices.DataObjects.Pedals;
using Race_Hub_Scripts.SimSportsDevices.XML;
using Race_Hub_Scripts.SimSportsDevices.XML.Pedals;
using Race_Hub_Scripts.UIManager;
using ServicesAndManagers;
using ServicesAndManagers.ProfileManagers;
using TMPro;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.UI;

namespace Host
{
    // Builds what Unity would load from the scene file: the objects, their components and serialized fields.
    public static class Scene
    {
        /// <summary>
        /// A second object with the same name replaces the first in lookups, though the earlier
        /// object still exists; lookups ignore case, so "pedals.open" finds "Pedals.Open".
        /// </summary>
        private static readonly Dictionary<string, GameObject> objects = new Dictionary<string, GameObject>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The live set of keys; Program reads it for the help listing.
        /// </summary>
        public static IEnumerable<string> Names => objects.Keys;

        /// <summary>
        /// An object made with active false stays inactive until something activates it; panels and
        /// roots made this way stay hidden until an Open button or their owner shows them.
        /// </summary>
        private static GameObject NewObject(string name, bool active = true)
        {
            var gameObject = new GameObject(name);
            gameObject.SetActive(active);
            objects[name] = gameObject;
            return gameObject;
        }

        // Fields are set before Awake, as the scene file would: the object is activated last.
        public static T Add<T>(string name, params (string field, object value)[] fields) where T : Component, new()
        {
            var gameObject = NewObject(name, false);
            // The component joins an object that is still inactive, and stays so until every field
            // below is set.
            var component = gameObject.AddComponent<T>();
            Set(component, fields);
            gameObject.SetActive(true);
            return component;
        }

        private static void Set(object target, params (string field, object value)[] fields)
        {
            // Works on plain objects as well as components, such as the mediators and identifiers
            // built below; a misspelled name throws while building instead of leaving the field at
            // its default.
            foreach (var (name, value) in fields)
            {
                FieldInfo field = FindField(target.GetType(), name);
                if (field == null)
                {
                    throw new ArgumentException($"{target.GetType().Name} has no field {name}");
                }
                // The value is stored as given, so its type must fit the field, or
                // FieldInfo.SetValue throws ArgumentException.
                field.SetValue(target, value);
            }
        }

        public static FieldInfo FindField(Type type, string name)
        {
            FieldInfo field = null;
            // Walks from the type up through BaseType and returns the first instance field, public
            // or not, with that exact name; a private field declared in a base class is visible
            // only from that base's own Type, which is why the walk is needed, and the result is
            // null when no class has it.
            for (; field == null && type != null; type = type.BaseType)
            {
                field = type.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            }
            return field;
        }

        // The named object (T = GameObject) or its component of type T.
        public static T Find<T>(string name) where T : class
        {
            if (!objects.TryGetValue(name, out GameObject gameObject))
            {
                throw new ArgumentException($"No object named {name}");
            }
            // T = GameObject returns the object itself through the as cast; any other T is looked
            // up as a component, and both failures throw ArgumentException, which Program prints
            // as bad input.
            return gameObject as T ?? gameObject.GetComponent<T>() ?? throw new ArgumentException($"{name} has no {typeof(T).Name}");
        }

        /// <summary>
        /// Text and Button make a named, active object with one component and no fields set.
        /// </summary>
        private static TextMeshProUGUI Text(string name) => Add<TextMeshProUGUI>(name);

        private static Button Button(string name) => Add<Button>(name);

        // The app-wide services every other part of the scene relies on.
        public static void BuildCore(float quitTimeoutSeconds = 5f, float inputLockerMinTime = 2f)
        {
            // The quit message is put in the string table under ("UI", "QuitMessage"), the same
            // table and key as the LocalizedString handed to ApplicationQuitManager below.
            LocalizedString.Strings[("UI", "QuitMessage")] = "Saving settings and closing, please wait...";
            Add<GetSWVersion>("SWVersion", ("versionType", SWVersionType.RELEASE));
            Add<CoroutineHandler>("CoroutineHandler");
            Add<LogFileManager>("LogFileManager");
            // The root, spinner, title, text and bar are created as arguments, so they exist and
            // are registered before the manager's fields point at them.
            Add<InputLockerManager>("InputLocker",
                ("lockerRoot", NewObject("InputLocker.Root", false)),
                ("spinner", NewObject("InputLocker.Spinner", false)),
                ("title", NewObject("InputLocker.Title", false)),
                ("messageText", Text("InputLocker.Message")),
                ("loadingBar", Add<Slider>("InputLocker.LoadingBar")));
            Add<DialogBoxHandler>("DialogBox",
                ("dialogRoot", NewObject("DialogBox.Root", false)),
                ("dialogTitle", Text("DialogBox.Title")),
                ("dialogMessage", Text("DialogBox.Message")),
                ("confirmButton", Button("DialogBox.Confirm")),
                ("notificationRoot", NewObject("Notification.Root", false)),
                ("notificationText", Text("Notification.Text")));
            // The timings come from BuildCore's parameters, 5 and 2 seconds unless a caller passes
            // others.
            Add<ApplicationQuitManager>("ApplicationQuitManager",
                ("quitTimeoutSeconds", quitTimeoutSeconds),
                ("inputLockerMinTime", inputLockerMinTime),
                ("localizedStringInputLockerMessage", new LocalizedString("UI", "QuitMessage")));
            Add<DebugManager>("DebugManager", ("debugButton1", Button("DebugButton1")));
        }

        // The whole scene as the app starts it.
        public static void BuildAll()
        {
            BuildCore();
            // Each device type gets its display text in the "Devices" table and a pair in the
            // localizer, keyed by the enum name, before LocalizationStringManager is added with
            // the filled localizer.
            var localizer = new EnumLocalizer<SimDeviceType>();
            foreach (var (type, text) in new[] { (SimDeviceType.Pedal, "Pedals"), (SimDeviceType.Wheelbase, "Wheelbase"),
                         (SimDeviceType.SteeringWheel, "Steering wheel"), (SimDeviceType.Display, "Wheel display") })
            {
                LocalizedString.Strings[("Devices", type.ToString())] = text;
                localizer.localizedStrings.Add(Pair(type, new LocalizedString("Devices", type.ToString())));
            }
            Add<LocalizationStringManager>("LocalizationStringManager", ("simDeviceTypeLocalizer", localizer));
            Add<GameDataManager>("GameDataManager", ("enableGameData", true));
            BuildPedalPanel();
            BuildLeds();
            BuildUpdate();
        }

        // Update service start and the DFU test object; LibUsbDfuTest runs when its doTest flag is set.
        public static void BuildUpdate()
        {
            Add<SoftwareUpdateManager>("SoftwareUpdateManager");
            // doTest starts false, so the test waits until a command such as "type
            // LibUsbDfuTest.doTest true" sets the flag.
            Add<LibUsbDfuTest>("LibUsbDfuTest", ("doTest", false), ("defaultPath", ""));
        }

        // The pedals panel: calibration bars and response-curve maps for throttle, brake and clutch.
        public static MediatorPedalsMaster BuildPedalPanel()
        {
            // One default profile, made of this identifier and empty map data for all three
            // pedals, is the only default handed to PedalProfileManager.
            var identifier = new SimSportsPedalIdentifier();
            Set(identifier, ("deviceType", SimDeviceType.Pedal), ("deviceClass", SimDeviceClass.Invicta),
                ("deviceManufacturer", SimDeviceManufacturer.Calvelin));
            // A fixed GUID string, so the default profile has the same identity on every run.
            var defaultProfile = new PedalDefaultProfileXmlContainer { guidStr = "6f1d4c52-3a8e-4b07-9d21-5c0e8a7b3f10" };
            Set(defaultProfile, ("identifier", identifier), ("profileXML", new SimSportsPedalProfileXML
            {
                throttleMapData = new PedalMapDataXML(), brakeMapData = new PedalMapDataXML(), clutchMapData = new PedalMapDataXML()
            }));
            Add<PedalProfileManager>("PedalProfileManager", ("defaultProfiles", new List<PedalDefaultProfileXmlContainer> { defaultProfile }));

            // The texts for the calibration labels, looked up by the LocalizedStrings given to the
            // calibration mediator below.
            LocalizedString.Strings[("UI", "Calibrate")] = "Calibrate";
            LocalizedString.Strings[("UI", "Complete")] = "Complete";
            LocalizedString.Strings[("UI", "Cancel")] = "Cancel";
            var handlers = new List<SerializableKeyValuePair<PedalPin, PedalCalibrationDataHandler>>();
            var maps = new List<SerializableKeyValuePair<PedalPin, PedalMapDataHandler>>();
            var buttonGroups = new List<CanvasGroup>();
            // One entry per PedalPin value in enum order, with object names built from the pin's
            // enum name, such as "Pedals.<pin>.Calibrate".
            foreach (PedalPin pin in Enum.GetValues(typeof(PedalPin)))
            {
                string p = "Pedals." + pin;
                var handler = new PedalCalibrationDataHandler();
                // The button group is made before CalibrationBar so the bar can put its buttons
                // under it, and is also collected for calibrationButtonCanvasGroups in the same
                // pin order as the handlers.
                buttonGroups.Add(Add<CanvasGroup>(p + ".Buttons"));
                Set(handler, ("calibrationBarHandler", CalibrationBar(p, buttonGroups.Last())));
                handlers.Add(Pair(pin, handler));
                maps.Add(Pair(pin, PedalMap(p)));
            }

            // The sub-panel starts inactive; the "Pedals.Calibration.Open" button activates it.
            var calibration = new MediatorPedalsCalibration { subPanel = NewObject("Pedals.Calibration", false) };
            // Expected travel per variant and mounting position: range in 0..1 of the sensor, needed span raw.
            Set(calibration, ("listCalibrationHandlers", handlers),
                ("BrakeVariantCalibrationValuesPairs", Ranges(new[] { PedalBrakeVariant.BrakeVariantLoadCell, PedalBrakeVariant.BrakeVariantInitiumHall }, 0f, 1f, 13107f)),
                ("ThrottleVariantCalibrationValuesPairs", Ranges(new[] { PedalThrottleVariant.ThrottleVariantHall }, 0.02f, 0.98f, 19661f)),
                ("ClutchVariantCalibrationValuesPairs", Ranges(new[] { PedalClutchVariant.ClutchVariantHall }, 0.02f, 0.98f, 19661f)),
                ("calibrationBarValueEndString", "%"),
                ("stringCalibration", new LocalizedString("UI", "Calibrate")),
                ("stringComplete", new LocalizedString("UI", "Complete")),
                ("stringCancel", new LocalizedString("UI", "Cancel")),
                ("toggleCalibrationMode", ToggleButton("Pedals.AutomaticCalibration")),
                ("calibrationCanvasGroups", new List<CanvasGroup> { Add<CanvasGroup>("Pedals.Calibration.Group") }),
                ("calibrationButtonCanvasGroups", buttonGroups));

            // As with calibration, the maps sub-panel starts inactive until "Pedals.Maps.Open"
            // shows it.
            var pedalMaps = new MediatorPedalMaps { subPanel = NewObject("Pedals.Maps", false) };
            Set(pedalMaps, ("listPedalMaps", maps), ("toggleButton", ToggleButton("Pedals.MapsToggle")),
                ("canvasGroup", Add<CanvasGroup>("Pedals.Maps.Group")),
                ("buttonColorHandlerGraphEditorPoints", Add<ButtonColorHandler>("Pedals.Maps.PointColors")));

            var fixedPose = NewObject("Pedals.ModelFixedPose").transform;
            // The fixed pose gets its position once here; the master holds both this transform and
            // the model's own.
            fixedPose.position = new Vector3(0f, 0.25f, -1.5f);
            var master = Add<MediatorPedalsMaster>("MediatorPedalsMaster", ("mediatorPedalMaps", pedalMaps),
                ("mediatorPedalsCalibration", calibration), ("pedalModel", NewObject("Pedals.Model").transform),
                ("pedalModelFixedTransform", fixedPose));
            // The panel buttons are made after the master because their listeners call it;
            // "Pedals" has no dot, so it is a panel, while the other two are sub-panels.
            PanelButtons("Pedals", NewObject("Pedals", false), master);
            PanelButtons("Pedals.Calibration", calibration.subPanel, master);
            PanelButtons("Pedals.Maps", pedalMaps.subPanel, master);
            return master;
        }

        // The LED panel, its sub-mediators, the idle effects and the pedal LED renderer.
        public static LedMediatorMaster BuildLeds()
        {
            Add<LEDEffectService>("LEDEffectService");
            Add<ProfileManagerHandler>("ProfileManagerHandler");
            // One CameraRenderer per identifier value; the master's ledRenderCameras below lists
            // the same values.
            foreach (CameraRendererCameraIdentifier camera in Enum.GetValues(typeof(CameraRendererCameraIdentifier)))
            {
                Add<CameraRenderer>("Leds.Camera." + camera, ("identifier", camera));
            }

            var ledBase = new LedMediatorBase { subPanel = NewObject("Leds.Devices", false) };
            // The choice object stays inactive while both components are added and configured,
            // then is activated, the same set-then-activate order Add keeps for a single
            // component.
            var choice = NewObject("Leds.DeviceChoice", false);
            var pedalsToggle = choice.AddComponent<Toggle>();
            var choiceVisual = NewObject("Leds.DeviceChoice.Visual");
            // The pedals toggle is moved under the visual root, as ToggleButton does for its
            // toggle.
            Set(choice.AddComponent<ToggleGroupHandler>(), ("pedalsToggle", Under(choiceVisual.transform, pedalsToggle)),
                ("visualRoot", choiceVisual), ("prefsKey", "LedDeviceChoicePedals"));
            choice.SetActive(true);
            Set(ledBase, ("_toggleGroupHandler", choice.GetComponent<ToggleGroupHandler>()),
                ("wheelbaseObjects", NewObject("Leds.WheelbaseObjects", false)), ("wheelbaseToggle", NewObject("Leds.WheelbaseToggle", false)),
                ("pedalsObjects", NewObject("Leds.PedalsObjects", false)), ("pedalsToggle", NewObject("Leds.PedalsToggle", false)));

            var carAssists = new LedMediatorCarAssists { subPanel = NewObject("Leds.CarAssists", false) };
            Set(carAssists, ("carAssistToggles", new List<SerializableKeyValuePair<SimDeviceType, ToggleButtonHandler>>
                {
                    Pair(SimDeviceType.Pedal, ToggleButton("Leds.CarAssists.Pedals")),
                    Pair(SimDeviceType.Wheelbase, ToggleButton("Leds.CarAssists.Wheelbase"))
                }), ("greenFlagToggle", ToggleButton("Leds.GreenFlagDemo")));

            var idleMenu = NewObject("Leds.IdleMenu", false);
            // ButtonHandler and its Button share one object, again configured while it is
            // inactive.
            Set(idleMenu.AddComponent<ButtonHandler>(), ("button", idleMenu.AddComponent<Button>()));
            idleMenu.SetActive(true);
            var idleMode = new LedMediatorIdleMode { subPanel = NewObject("Leds.IdleMode", false), idleMenuButton = idleMenu.GetComponent<ButtonHandler>() };
            var brightness = new LedMediatorBrightness { subPanel = NewObject("Leds.Brightness", false) };

            var idleEffects = new List<SerializableKeyValuePair<DeviceIdleModeEffect, GameObjectAndName>>();
            // One inactive object per idle effect, with the enum name as its display name.
            foreach (DeviceIdleModeEffect effect in Enum.GetValues(typeof(DeviceIdleModeEffect)))
            {
                idleEffects.Add(Pair(effect, new GameObjectAndName { gameObject = NewObject("Leds.Idle." + effect, false), displayName = effect.ToString() }));
            }
            var pages = new List<GameObject> { NewObject("Leds.Page.Menu", false), NewObject("Leds.Page.Override", false) };
            var contentPanels = Add<ContentPanelHandler>("ContentPanels", ("panels",
                new List<SerializableKeyValuePair<ContentPanelType, List<GameObject>>> { Pair(ContentPanelType.LEDCONFIG, pages) }));

            // The sub-mediators are plain objects passed in by field; only the master and
            // LedMediatorPedals are components on scene objects.
            var master = Add<LedMediatorMaster>("LedMediatorMaster", ("ledMediatorCarAssists", carAssists), ("ledMediatorBase", ledBase),
                ("ledMediatorBrightness", brightness), ("ledMediatorIdleMode", idleMode), ("_contentPanelHandler", contentPanels),
                ("useLEDRenderingInBuild", true), ("useLEDRenderingInEditor", true), ("idleEffects", idleEffects),
                ("mediatorStateDesired", LedMediatorState.Idle),
                ("idleModeBrightnessSlider", Slider("Leds.IdleBrightness", Text("Leds.IdleBrightness.Text"))),
                ("deviceClassesLedAllowed", new List<SimDeviceClass> { SimDeviceClass.Invicta }),
                ("ledRenderCameras", Enum.GetValues(typeof(CameraRendererCameraIdentifier)).Cast<CameraRendererCameraIdentifier>().ToList()));
            Add<LedMediatorPedals>("LedMediatorPedals");
            PanelButtons("Leds", NewObject("Leds", false), master);
            // Each sub-panel's buttons are named after its object, e.g. "Leds.Devices.Open"; the
            // dot in that name makes PanelButtons treat it as a sub-panel.
            foreach (var subPanelMediator in new SubPanelMediatorBase[] { ledBase, brightness, carAssists, idleMode })
            {
                PanelButtons(subPanelMediator.subPanel.name, subPanelMediator.subPanel, master);
            }
            return master;
        }

        // The bar's canvas group holds its sliders and its button group, which holds its buttons.
        private static CalibrationBarHandler CalibrationBar(string p, CanvasGroup buttons)
        {
            // The sliders and the button group go under the bar's canvas group, so Usable, through
            // IsInteractable, sees that group's interactable flag on them.
            var group = Add<CanvasGroup>(p + ".Bar.Group");
            Under(group, buttons);
            var message = Add<CalibrationMessageHandler>(p + ".Message", ("messageText", Text(p + ".Message.Text")), ("titleText", Text(p + ".Message.Title")));
            // Three area images, named Area0 to Area2.
            var images = Enumerable.Range(0, 3).Select(i => Add<Image>(p + ".Area" + i)).ToList();
            // The input slider is not placed under the group, unlike the two deadzone sliders.
            return Add<CalibrationBarHandler>(p + ".Bar", ("bottomSlider", Under(group, Slider(p + ".InnerDeadzone"))),
                ("topSlider", Under(group, Slider(p + ".OuterDeadzone"))), ("inputSlider", Add<Slider>(p + ".Input")), ("areaImages", images),
                ("calibrationButton", Under(buttons, Button(p + ".Calibrate"))), ("cancelButton", Under(buttons, Button(p + ".Cancel"))),
                ("calibrationButtonText", Text(p + ".Calibrate.Text")), ("cancelButtonText", Text(p + ".Cancel.Text")),
                ("inputValueText", Text(p + ".InputValue")), ("bottomSliderText", Text(p + ".InnerDeadzone.Text")),
                ("topSliderText", Text(p + ".OuterDeadzone.Text")), ("pedalMapsWarning", NewObject(p + ".MapsWarning", false)),
                ("canvasGroup", group), ("subTitleInputText", Text(p + ".SubTitle")),
                ("valueInputSliderText", Text(p + ".InputSliderValue")), ("calibrationMessageHandler", message));
        }

        private static PedalMapDataHandler PedalMap(string p)
        {
            // Point sliders are named by ten times their index: Point0, Point10, Point20 and so
            // on, one for each of PedalMapDataCount points.
            var points = Enumerable.Range(0, PedalMapDataHandler.PedalMapDataCount).Select(i => Slider(p + ".Map.Point" + i * 10)).ToList();
            var graphEditor = Add<GraphEditorComponentBase>(p + ".Map.Graph", ("pointSliders", points));
            var component = Add<PedalMapComponentHandler>(p + ".Map.Component", ("graphEditor", graphEditor));
            // The marker object gets an explicit RectTransform, which the map handler receives as
            // inputMarker.
            var marker = NewObject(p + ".Map.Marker").AddComponent<RectTransform>();
            return Add<PedalMapDataHandler>(p + ".Map", ("pedalMapComponentHandler", component), ("inputMarker", marker));
        }

        /// <summary>
        /// Gives four entries per variant, each with the same range; e.g. the brake's two variants
        /// give eight entries, positions 0 to 3 for each.
        /// </summary>
        private static List<SerializableKeyValuePair<TVariant, CalibrationValuesContainer>> Ranges<TVariant>(TVariant[] variants, float min, float max, float needed)
        {
            // One entry per mounting position the pedal reports (0..3).
            return variants.SelectMany(variant => Enumerable.Range(0, 4).Select(position => Pair(variant, new CalibrationValuesContainer
            {
                PedalPosition = (byte)position, CalibrationRangeMin = min, CalibrationRangeMax = max, CalibrationRangeNeeded = needed
            }))).ToList();
        }

        // A slider with its handler on one object: "slide" moves the slider and lets go on the handler.
        private static SliderHandler Slider(string name, TMP_Text valueText = null)
        {
            // Both components are configured while the object is inactive; valueText may be null.
            var gameObject = NewObject(name, false);
            var slider = gameObject.AddComponent<Slider>();
            var handler = gameObject.AddComponent<SliderHandler>();
            Set(handler, ("slider", slider), ("valueText", valueText));
            gameObject.SetActive(true);
            return handler;
        }

        private static ToggleButtonHandler ToggleButton(string name)
        {
            // The Toggle is moved under a separate, active visual root object, which the handler
            // also receives.
            var gameObject = NewObject(name, false);
            var toggle = gameObject.AddComponent<Toggle>();
            var handler = gameObject.AddComponent<ToggleButtonHandler>();
            var visualRoot = NewObject(name + ".Visual");
            Set(handler, ("toggle", Under(visualRoot.transform, toggle)), ("visualRoot", visualRoot));
            gameObject.SetActive(true);
            return handler;
        }

        // "<name>.Open" and "<name>.Close": the menu buttons that show a panel or sub-panel and tell its master.
        private static void PanelButtons(string name, GameObject panel, IMasterMediator master)
        {
            // A dot in the name marks a sub-panel, which selects the OnSubPanel calls that take
            // the panel object; "Pedals.Maps" is a sub-panel, "Leds" is not.
            bool subPanel = name.Contains('.');
            Button(name + ".Open").onClick.AddListener(() =>
            {
                // Open activates the panel before telling the master, and Close tells the master
                // before deactivating it, so the panel is active during either call.
                panel.SetActive(true);
                if (subPanel)
                {
                    master.OnSubPanelEnable(panel);
                }
                else
                {
                    master.OnPanelEnable();
                }
            });
            Button(name + ".Close").onClick.AddListener(() =>
            {
                if (subPanel)
                {
                    master.OnSubPanelDisable(panel);
                }
                else
                {
                    master.OnPanelDisable();
                }
                panel.SetActive(false);
            });
        }

        // Puts the child under the parent, as the scene file's hierarchy does.
        private static T Under<T>(Component parent, T child) where T : Component
        {
            // Returns the child, so the call can sit straight inside a field list.
            child.transform.parent = parent.transform;
            return child;
        }

        private static SerializableKeyValuePair<TKey, TVal> Pair<TKey, TVal>(TKey key, TVal val)
        {
            // Builds the key and value pairs that the serialized lists above hold.
            return new SerializableKeyValuePair<TKey, TVal> { Key = key, Val = val };
        }
    }
}
