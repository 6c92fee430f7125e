/*
 * Runs the app's scene without a window and drives it from typed lines. Main builds every scene
 * object through Scene with UI printing held off, runs one frame, opens the pedals panel and its
 * calibration sub-panel, hooks the USB change event to the device scan, then attaches the pedals,
 * wheelbase and display objects. A background thread reads stdin into a concurrent queue, and the
 * callback given to Player.Run takes at most one line per call and hands it to Execute, so every
 * command runs on the loop's thread. Execute dispatches on the first word to helpers that use
 * scene controls by name, set component fields by reflection, attach or detach devices, or start
 * the sim.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using QuavaVex.Services.USBHandler;
using QuavaVex.SimSportsDevices;
using QuavaVex.SimSportsDevices.Devices;
using QuavaVex.SimSportsDevices.Devices.BootloaderDevices;
using QuavaVex.SimSportsDevices.Manager;
using SFB;
using Stubs;
using Stubs.Devices;
using Stubs.Sim;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Host
{
    // The start: builds the scene Unity would load, plugs the stand-in devices in, runs the player loop and
    // takes typed input lines (one action a line) until the program quits.
    public static class Program
    {
        /// <summary>
        /// Printed by the help command, followed by the button, toggle and slider names the scene
        /// actually holds; each command listed here is a case in Execute.
        /// </summary>
        private const string Help = @"Input lines:
  help                              this list and the names of the buttons, toggles and sliders
  click <button>                    click a button
  toggle <name>                     flip a toggle
  slide <slider> <0..1>             move a slider, then let go
  type <object>.<field> <value>     set a field of an object, as the inspector would (e.g. LibUsbDfuTest.doTest true)
  press <throttle|brake|clutch> <0..1>   push a pedal to a share of its travel
  clutch <on|off>                   connect or disconnect the clutch pedal
  touch <x> <y> | touch release     touch the wheel display or let go
  plug <pedals|wheelbase|display>   plug a device in (<pedals|wheelbase|display>-dfu: in bootloader mode; pedals: old STM one)
  unplug <pedals|wheelbase|display> unplug a device
  pick <path>                       the file the next file dialog returns
  update <pedals|wheelbase|wheel|display>   the update button of a device (connected or in bootloader mode)
  panel <name> <open|close>         the menu buttons of a panel or sub-panel (pedals, pedals.calibration, pedals.maps,
                                    leds, leds.devices, leds.brightness, leds.carassists, leds.idlemode)
  sim <start|stop>                  start or stop the stand-in sim (port from SIM_TELEMETRY_PORT)
  quit                              the window's close button";

        /// <summary>
        /// Filled by the reader thread and drained by the player loop; the concurrent queue lets
        /// the two threads share it without a lock.
        /// </summary>
        private static readonly ConcurrentQueue<string> lines = new ConcurrentQueue<string>();
        /// <summary>
        /// The three device objects live for the whole run, so plug and unplug attach and detach
        /// the same instances, and a flag set on one, such as the pedals' LegacyBootloader, stays
        /// set across replugs.
        /// </summary>
        private static readonly PedalStandIn pedals = new PedalStandIn();
        private static readonly WheelbaseStandIn wheelbase = new WheelbaseStandIn();
        private static readonly WheelDisplayStandIn display = new WheelDisplayStandIn();
        /// <summary>
        /// The last touched position, kept so that "touch release" reports the release at the point
        /// of the previous touch; both are 0 before any touch.
        /// </summary>
        private static ushort touchX, touchY;
        /// <summary>
        /// Null until "sim start" and again after "sim stop"; Main stops it on the way out if it is
        /// still set.
        /// </summary>
        private static StandInSim sim;

        public static int Main(string[] args)
        {
            // `--editor` runs the program as the Unity editor would play it (Application.isEditor).
            Player.IsEditor = args.Contains("--editor");
            // Set before the scene is built, so any component that reads player prefs while it is
            // being built already sees this path.
            Player.PlayerPrefsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "unity3d", "RaceHub", "prefs");
            // Loading the scene prints nothing; from the first frame on, what the program sets prints (a dialog it opens
            // while the start page comes up included).
            bool printUi = Player.PrintUi;
            // The earlier value is restored rather than forced on, so whatever PrintUi held before
            // building still holds from the first frame.
            Player.PrintUi = false;
            Scene.BuildAll();
            Player.PrintUi = printUi;
            // Start of every object, then the start page: the pedals panel with its calibration sub-panel.
            Player.RunFrame();
            // Find throws if either button is missing, and nothing catches it here, so a missing
            // panel button ends Main before any input is read.
            Scene.Find<Button>("Pedals.Open").Click();
            Scene.Find<Button>("Pedals.Calibration.Open").Click();
            // Windows reports a device change to the program once it runs; the program then scans the bus.
            Usb.Changed += USBDeviceService.CheckForUsbDevices;
            // The wheel node is added before the wheelbase is attached, so it is part of the
            // wheelbase from its first attach on.
            wheelbase.Nodes.Add(new SteeringWheelNodeStandIn());
            // The scan handler is subscribed before these attaches, so any Changed they raise
            // already reaches CheckForUsbDevices.
            Usb.Attach(pedals);
            Usb.Attach(wheelbase);
            Usb.Attach(display);

            // A background thread, so a ReadLine still blocked on stdin never keeps the process
            // alive; it is the only code that reads Console.In.
            new Thread(ReadLines) { IsBackground = true, Name = "Input lines" }.Start();
            Player.Run(() =>
            {
                // One line per call: a burst of typed lines is spread over successive calls, one
                // line each.
                if (lines.TryDequeue(out string line))
                {
                    Execute(line);
                }
                return false;
            });
            sim?.Stop();
            // Device worker threads are foreground threads: the process ends here, as the player does.
            Environment.Exit(0);
            return 0;
        }

        // End of stdin keeps the program running until it is quit.
        private static void ReadLines()
        {
            string line;
            while ((line = Console.In.ReadLine()) != null)
            {
                lines.Enqueue(line);
            }
        }

        /// <summary>
        /// Splits the line on spaces and dispatches on its first word, ignoring case; a blank or
        /// all-space line does nothing.
        /// </summary>
        private static void Execute(string line)
        {
            string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0)
            {
                return;
            }
            // rest is everything after the first word and keeps inner spaces; e.g. "pick C:\My
            // Files\fw.bin" gives rest "C:\My Files\fw.bin" while words[1] is only "C:\My".
            string rest = line.Trim().Substring(words[0].Length).Trim();
            try
            {
                // A command with too few words throws IndexOutOfRangeException when it reads
                // words[n]; the first catch turns that into a message.
                switch (words[0].ToLowerInvariant())
                {
                    case "help":
                        Console.WriteLine(Help);
                        Console.WriteLine("Buttons: " + NamesOf<Button>());
                        Console.WriteLine("Toggles: " + NamesOf<Toggle>());
                        Console.WriteLine("Sliders: " + NamesOf<Slider>());
                        break;
                    case "click":
                        Usable(Scene.Find<Button>(rest)).Click();
                        break;
                    case "toggle":
                        // Usable rejects a toggle that is inactive or not interactable before it
                        // is flipped.
                        Toggle toggle = Usable(Scene.Find<Toggle>(rest));
                        toggle.isOn = !toggle.isOn;
                        break;
                    case "slide":
                        // Number parses with the invariant culture, so "0.5" reads the same under
                        // any locale.
                        Slide(words[1], Number(words[2]));
                        break;
                    case "type":
                        // The value is everything after the target, so it may hold spaces; "type
                        // LibUsbDfuTest.defaultPath C:\fw dir\a.bin" passes "C:\fw dir\a.bin".
                        TypeField(words[1], rest.Substring(words[1].Length).Trim());
                        break;
                    case "press":
                        // The position in the array is the pin passed to Press: throttle 0, brake
                        // 1, clutch 2; IndexOf gives -1 for any other name, which fails the
                        // pattern and throws.
                        pedals.Press(Array.IndexOf(new[] { "throttle", "brake", "clutch" }, words[1].ToLowerInvariant()) is int pin and >= 0
                            ? pin : throw new ArgumentException("press throttle, brake or clutch"), Number(words[2]));
                        break;
                    case "clutch":
                        pedals.ClutchConnected = OnOff(words[1]);
                        break;
                    case "touch":
                        Touch(words);
                        break;
                    // The guarded "plug" cases come before the plain one, so "-dfu" names never
                    // reach Device, which would reject them; this one sets LegacyBootloader before
                    // EnterBootloader on the same pedals object.
                    case "plug" when words[1].ToLowerInvariant() == "pedals-dfu":
                        pedals.LegacyBootloader = true;
                        pedals.EnterBootloader();
                        break;
                    case "plug" when words[1].ToLowerInvariant() is "wheelbase-dfu" or "display-dfu":
                        // [..^4] drops the "-dfu" suffix, e.g. "display-dfu" becomes "display";
                        // the device is detached before its bootloader object is attached, and
                        // words[1][0] == 'w' chooses the wheelbase's bootloader, otherwise the
                        // display's.
                        Usb.Detach(Device(words[1][..^4]));
                        Usb.Attach(words[1][0] == 'w' ? wheelbase.Bootloader : display.Bootloader);
                        break;
                    case "plug":
                        Usb.Attach(Device(words[1]));
                        break;
                    case "unplug":
                        Usb.Detach(Device(words[1]));
                        break;
                    case "update":
                        Update(words[1]);
                        break;
                    case "pick":
                        // Only records the path, as a one-element array; the next file dialog
                        // returns it, and rest keeps any spaces in it.
                        StandaloneFileBrowser.NextPaths = new[] { rest };
                        break;
                    case "panel":
                        // Builds the button name, e.g. "panel pedals.maps open" gives
                        // "pedals.maps.Open", which matches "Pedals.Maps.Open" because scene names
                        // ignore case; unlike click, this skips Usable.
                        Scene.Find<Button>(words[1] + (OpenClose(words[2]) ? ".Open" : ".Close")).Click();
                        break;
                    case "sim":
                        Sim(OnOff(words[1]));
                        break;
                    case "quit":
                        Application.Quit();
                        break;
                    default:
                        Console.WriteLine($"Unknown input '{words[0]}'; type help");
                        break;
                }
            }
            catch (Exception e) when (e is ArgumentException || e is IndexOutOfRangeException || e is FormatException || e is OverflowException)
            {
                // Input mistakes end here as a one-line message: a missing word, an unparsable or
                // out-of-range number, an unknown name; an ArgumentException thrown by the app's
                // own code is printed the same way.
                Console.WriteLine($"Cannot do '{line}': {e.Message}");
            }
            // As Unity's event system does with a UI handler that throws: logged, and the program goes on.
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }

        // As in Unity, a control inactive in the hierarchy, or not interactable itself or through a canvas group
        // above it, takes no click, toggle or drag.
        private static T Usable<T>(T control) where T : Selectable
        {
            // Returns the control itself, so a call can chain straight onto it, as in
            // Usable(button).Click().
            return control.gameObject.activeInHierarchy && control.IsInteractable() ? control : throw new ArgumentException($"{control.name} cannot be used now");
        }

        // A person drags the slider, then lets go: every pointer-up handler on it hears that.
        private static void Slide(string name, float value)
        {
            // The value goes to the Slider on the named object, then every IPointerUpHandler on
            // that same object gets an empty PointerEventData; the SliderHandler that Scene puts
            // beside each slider hears the release this way.
            Usable(Scene.Find<Slider>(name)).value = value;
            foreach (IPointerUpHandler handler in Scene.Find<GameObject>(name).GetComponents<IPointerUpHandler>())
            {
                handler.OnPointerUp(new PointerEventData());
            }
        }

        private static void TypeField(string target, string text)
        {
            // LastIndexOf lets the object name hold dots: "Pedals.Calibration.Group.alpha" splits
            // into object "Pedals.Calibration.Group" and field "alpha"; with no dot, or a dot
            // first, it throws.
            int dot = target.LastIndexOf('.');
            GameObject gameObject = Scene.Find<GameObject>(dot > 0 ? target.Substring(0, dot) : throw new ArgumentException("type <object>.<field> <value>"));
            string name = target.Substring(dot + 1);
            foreach (MonoBehaviour component in gameObject.GetComponents<MonoBehaviour>())
            {
                // Components are tried in GetComponents order, and the first one whose class or a
                // base class has the field gets the value; later components with the same field
                // name are left alone.
                FieldInfo field = Scene.FindField(component.GetType(), name);
                if (field != null)
                {
                    // Enums parse by name, ignoring case; other types go through
                    // Convert.ChangeType with the invariant culture, so "true", "0.5" or "12" fill
                    // bool, float or int fields, while a field type it cannot convert to throws
                    // InvalidCastException, which the second catch logs.
                    field.SetValue(component, field.FieldType.IsEnum
                        ? Enum.Parse(field.FieldType, text, true)
                        : Convert.ChangeType(text, field.FieldType, CultureInfo.InvariantCulture));
                    return;
                }
            }
            // Reached only when no MonoBehaviour on the object has a field of that name.
            throw new ArgumentException($"{gameObject.name} has no field {name}");
        }

        private static void Touch(string[] words)
        {
            // A release reuses the last touched coordinates rather than taking new ones.
            if (words[1].ToLowerInvariant() == "release")
            {
                display.Touch(false, touchX, touchY);
                return;
            }
            // ushort.Parse throws OverflowException for a negative value or one above 65535, and
            // FormatException for text; Execute reports both as bad input.
            touchX = ushort.Parse(words[1], CultureInfo.InvariantCulture);
            touchY = ushort.Parse(words[2], CultureInfo.InvariantCulture);
            display.Touch(true, touchX, touchY);
        }

        /// <summary>
        /// Maps a name, ignoring case, to one of the three shared device objects; plug, unplug and
        /// the "-dfu" cases all use it.
        /// </summary>
        private static UsbStandInDevice Device(string name)
        {
            switch (name.ToLowerInvariant())
            {
                case "pedals":
                    return pedals;
                case "wheelbase":
                    return wheelbase;
                case "display":
                    return display;
                default:
                    throw new ArgumentException("plug or unplug pedals, wheelbase or display");
            }
        }

        // A device is named by the last device type its firmware names (the display's firmware also names the wheel).
        private static void Update(string name)
        {
            // The index is added to SimDeviceType.Pedal; e.g. "wheel" is index 2 and gives
            // SimDeviceType.Pedal + 2.
            int kind = Array.IndexOf(new[] { "pedals", "wheelbase", "wheel", "display" }, name.ToLowerInvariant());
            var type = kind >= 0 ? SimDeviceType.Pedal + kind : throw new ArgumentException("update pedals, wheelbase, wheel or display");
            // Last() throws InvalidOperationException for a list with no SimDeviceType in it,
            // which Execute logs instead of printing as bad input.
            Func<List<Enum>, bool> named = identifiers => identifiers.OfType<SimDeviceType>().Last() == type;
            // Connected devices are searched first, so the bootloader devices are searched only
            // when no connected device matches.
            SimSportsDevice device = GlobalDeviceManager.ConnectedSimSportsDevices.Values.FirstOrDefault(d => named(d.GetFirmwareIdentifiers()));
            if (device != null)
            {
                device.UpdateFirmware();
                return;
            }
            (GlobalDeviceManager.BootloaderDevices.Values.FirstOrDefault(d => named(d.GetFirmwareIdentifiers()))
                ?? throw new ArgumentException($"no {name} connected")).UpdateFirmware();
        }

        private static void Sim(bool start)
        {
            // Stop disposes the running sim and clears the field; it does nothing when none runs.
            if (!start)
            {
                sim?.Dispose();
                sim = null;
                return;
            }
            // Start does nothing while one runs, so a second "sim start" keeps the first sim and
            // its port.
            if (sim != null)
            {
                return;
            }
            // A missing or non-numeric variable fails TryParse and ends in the message below.
            if (!int.TryParse(Environment.GetEnvironmentVariable("SIM_TELEMETRY_PORT"), out int port))
            {
                throw new ArgumentException("set SIM_TELEMETRY_PORT to the port the program listens on");
            }
            sim = new StandInSim(port);
            sim.Start();
        }

        private static string NamesOf<T>() where T : class
        {
            // Every scene object with a T component, sorted by name, so help always lists what
            // Scene actually built.
            return string.Join(", ", Scene.Names.Where(name => Scene.Find<GameObject>(name).GetComponent<T>() != null).OrderBy(name => name));
        }

        private static float Number(string text)
        {
            // Invariant culture, so a dot is the decimal separator whatever the system locale.
            return float.Parse(text, CultureInfo.InvariantCulture);
        }

        private static bool OnOff(string text)
        {
            // Accepts start/stop as well as on/off, so "sim" and "clutch" share it.
            return text.ToLowerInvariant() switch
            {
                "on" or "start" => true,
                "off" or "stop" => false,
                _ => throw new ArgumentException($"'{text}': on/off or start/stop")
            };
        }

        private static bool OpenClose(string text)
        {
            // Throws on any other word, which Execute prints as bad input.
            return text.ToLowerInvariant() switch
            {
                "open" => true,
                "close" => false,
                _ => throw new ArgumentException($"'{text}': open or close")
            };
        }
    }
}
