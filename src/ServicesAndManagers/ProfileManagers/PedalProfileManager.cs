/*
 * Stores pedal profiles as XML files, one per guid, in a per-user Profiles/Pedals folder, and
 * builds new ones from inspector default profiles. Profiles are read from disk lazily on the first
 * lookup and then kept in memory. Lookups and saves lock one shared static object, so the list and
 * the files change together across threads. SetSettingsToProfileAndSave copies the pedal's current
 * curves and identity into its profile, creating the profile first when none is stored, and writes
 * it. For a newly made guid, it then tells the pedal to adopt that guid once the lock is released.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using QuavaVex.Services;
using QuavaVex.Services.SoftwareUpdate;
using QuavaVex.SimSportsDevices;
using QuavaVex.SimSportsDevices.DataObjects;
using QuavaVex.SimSportsDevices.Devices.Pedals;
using Race_Hub_Scripts.SimSportsDevices.DataObjects;
using Race_Hub_Scripts.SimSportsDevices.XML.Pedals;
using UnityEngine;

namespace ServicesAndManagers.ProfileManagers
{
    public class PedalProfileManager : SingletonMonoBehaviour<PedalProfileManager>
    {
        /// <summary>
        /// Inspector defaults, matched to a pedal by device class and manufacturer only; device
        /// type is not compared.
        /// </summary>
        [SerializeField] private List<PedalDefaultProfileXmlContainer> defaultProfiles;

        private static readonly object ProfilesLock = new object();
        /// <summary>
        /// Built once and shared by every load and save.
        /// </summary>
        private static readonly XmlSerializer ProfileSerializer = new XmlSerializer(typeof(SimSportsPedalProfileXML));
        /// <summary>
        /// Null until GetLoadedProfiles first fills it from disk; accessed only while ProfilesLock
        /// is held.
        /// </summary>
        private List<PedalProfileXmlContainer> _profiles;

        public static SimSportsPedalProfileXML GetProfile(Guid guid)
        {
            // Returns the cached profile object itself, so edits to it change the in-memory copy;
            // Guid.Empty or an unknown guid gives null.
            return GetStoredContainer(guid)?.ProfileXML;
        }

        public static SimSportsPedalProfileXML GetDefaultProfileForPedal(SimSportsPedal pedal)
        {
            SimSportsDeviceIdentifier identifier = pedal.GetDeviceIdentifier();
            // The first default with a matching class and manufacturer wins.
            PedalDefaultProfileXmlContainer container = Instance.defaultProfiles.FirstOrDefault(x =>
                x.Identifier.DeviceClass == identifier.DeviceClass &&
                x.Identifier.DeviceManufacturer == identifier.DeviceManufacturer);
            if (container != null)
            {
                // Returns the inspector object itself; SetSettingsToProfileAndSave copies it
                // through CopyProfile before editing.
                return container.ProfileXML;
            }

            // With no matching default, this builds a profile with curves off and linear 11-point
            // maps; its guid stays Guid.Empty.
            return new SimSportsPedalProfileXML
            {
                DeviceClass = identifier.DeviceClass,
                DeviceManufacturer = identifier.DeviceManufacturer,
                pedalMapToggleState = false,
                throttleMapData = CopyMap(null),
                brakeMapData = CopyMap(null),
                clutchMapData = CopyMap(null)
            };
        }

        public static void SetSettingsToProfileAndSave(Guid profileGuid, SimSportsPedal pedal)
        {
            // The local guid may be replaced by a new one below; profileGuid stays the lookup key.
            Guid guid = profileGuid;
            bool guidIsNew = false;
            // Lookup, creation, editing and writing all run under one lock, so two saves cannot
            // both create a profile for the same guid; the nested lock in GetStoredContainer
            // re-enters on the same thread.
            lock (ProfilesLock)
            {
                PedalProfileXmlContainer container = GetStoredContainer(profileGuid);
                if (container == null)
                {
                    // A non-empty guid with no stored profile keeps its value and is recreated
                    // from the defaults.
                    if (guid == Guid.Empty)
                    {
                        guid = Guid.NewGuid();
                        guidIsNew = true;
                        // Held until the pedal echoes it, so saves before the echo reach the same profile.
                        pedal.currentProfileGuid = guid;
                    }
                    // The default is copied, so the shared default profile is not edited.
                    container = new PedalProfileXmlContainer(CopyProfile(GetDefaultProfileForPedal(pedal), guid), GetProfilePath(guid));
                    Instance.GetLoadedProfiles().Add(container);
                }

                SimSportsPedalProfileXML profile = container.ProfileXML;
                AnalogPin[] pins = pedal.analogSettings.AnalogPins;
                // The toggle is on when any pin has its curve active, not only the three mapped
                // pins.
                profile.pedalMapToggleState = pins.Any(x => x.ResponseCurveActive);
                // Pins are indexed by PedalPin; a pin with no curve UI data keeps the profile's
                // existing map.
                profile.throttleMapData = MapFromPin(pins[(int)PedalPin.Throttle], profile.throttleMapData);
                profile.brakeMapData = MapFromPin(pins[(int)PedalPin.Brake], profile.brakeMapData);
                profile.clutchMapData = MapFromPin(pins[(int)PedalPin.Clutch], profile.clutchMapData);
                SimSportsDeviceIdentifier identifier = pedal.GetDeviceIdentifier();
                // Identity is refreshed from the pedal on every save, overwriting what the default
                // supplied.
                profile.DeviceClass = identifier.DeviceClass;
                profile.DeviceManufacturer = identifier.DeviceManufacturer;
                // Write errors are reported rather than thrown, so the in-memory profile is
                // updated even if the file is not.
                WriteProfile(container);
            }

            if (guidIsNew)
            {
                // Runs after the lock is released, so this device call does not block other
                // profile lookups.
                pedal.PedalGeneralFunctionsService.SetGameProfileIDWithAction(guid);
            }
        }

        private static PedalProfileXmlContainer GetStoredContainer(Guid guid)
        {
            // An empty guid means no profile; it returns early and skips both the list and the
            // first disk load.
            if (guid == Guid.Empty)
            {
                return null;
            }
            lock (ProfilesLock)
            {
                return Instance.GetLoadedProfiles().FirstOrDefault(x => x.ProfileXML.guid == guid);
            }
        }

        /// <summary>
        /// Loads once; callers must hold ProfilesLock.
        /// </summary>
        private List<PedalProfileXmlContainer> GetLoadedProfiles()
        {
            if (_profiles != null)
            {
                return _profiles;
            }

            // Assigned before reading, so a missing folder or unreadable files still leave a
            // cached list. It is not reloaded, so files added later are not seen.
            _profiles = new List<PedalProfileXmlContainer>();
            string folder = GetProfilesFolder();
            if (!Directory.Exists(folder))
            {
                return _profiles;
            }
            // Reads only *.xml files directly in the folder; a bad file is reported and skipped
            // without stopping the rest.
            foreach (string path in Directory.GetFiles(folder, "*.xml"))
            {
                try
                {
                    using FileStream stream = File.OpenRead(path);
                    // Keeps each file's own path, so a profile saves back where it was read even
                    // if the file name differs from its guid.
                    _profiles.Add(new PedalProfileXmlContainer((SimSportsPedalProfileXML)ProfileSerializer.Deserialize(stream), path));
                }
                catch (Exception e)
                {
                    ErrorInformer.AddErrorMessage($"Could not load pedal profile {path}");
                    ErrorInformer.AddException(e);
                }
            }
            return _profiles;
        }

        private static void WriteProfile(PedalProfileXmlContainer container)
        {
            try
            {
                // Creates the folder on the first save.
                Directory.CreateDirectory(Path.GetDirectoryName(container.ProfilePath));
                // File.Create truncates any existing file, so a save fully replaces it.
                using (FileStream stream = File.Create(container.ProfilePath))
                {
                    ProfileSerializer.Serialize(stream, container.ProfileXML);
                }
                ErrorInformer.AddMessage($"Saved pedal profile {container.ProfilePath}");
            }
            catch (Exception e)
            {
                ErrorInformer.AddErrorMessage($"Could not save pedal profile {container.ProfilePath}");
                ErrorInformer.AddException(e);
            }
        }

        private static string GetProfilesFolder()
        {
            // Backslashes are swapped for the platform separator, so the path also works on
            // systems that use forward slashes.
            return (SoftwareUpdateService.GetWinUserDataPath() + "Profiles\\Pedals\\").Replace('\\', Path.DirectorySeparatorChar);
        }

        private static string GetProfilePath(Guid guid)
        {
            // The guid uses its default hyphenated string form, so the file is named after the
            // guid with an .xml extension.
            return GetProfilesFolder() + guid + ".xml";
        }

        /// <summary>
        /// Deep copy: every map is rebuilt through CopyMap, so the new profile shares no arrays
        /// with the source.
        /// </summary>
        private static SimSportsPedalProfileXML CopyProfile(SimSportsPedalProfileXML source, Guid guid)
        {
            return new SimSportsPedalProfileXML
            {
                guid = guid,
                DeviceClass = source.DeviceClass,
                DeviceManufacturer = source.DeviceManufacturer,
                pedalMapToggleState = source.pedalMapToggleState,
                throttleMapData = CopyMap(source.throttleMapData),
                brakeMapData = CopyMap(source.brakeMapData),
                clutchMapData = CopyMap(source.clutchMapData)
            };
        }

        // A missing map copies as the linear curve GetLineEntries gives for an empty one.
        private static PedalMapDataXML CopyMap(PedalMapDataXML map)
        {
            return PedalMapDataXML.FromLineEntries((map ?? new PedalMapDataXML()).GetLineEntries());
        }

        private static PedalMapDataXML MapFromPin(AnalogPin pin, PedalMapDataXML current)
        {
            // Replaces the map only when the pin has curve data.
            return pin.responseCurveUiData == null ? current : PedalMapDataXML.FromLineEntries(pin.responseCurveUiData);
        }
    }
}
