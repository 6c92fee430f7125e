/*
 * A firmware version identified by a major.minor.build Version. Its update state can be set
 * directly, set by comparing against the newest release, or set by an online check.
 */
using System;
using System.Collections.Generic;
using QuavaVex.Services.SoftwareUpdate;
using QuavaVex.SimSportsDevices.Devices.Wheel;

namespace Assets.Race_Hub_Scripts.SimSportsDevices.DataObjects.FirmwareVersions
{
    public class VersionBasedFirmwareVersion : IFirmwareVersion
    {
        public VersionBasedFirmwareVersion(Version version)
        {
            Version = version;
        }

        public VersionBasedFirmwareVersion(int major, int minor, int build) : this(new Version(major, minor, build))
        {
        }

        /// <summary>
        /// Copies the major, minor and build fields from the USB version struct.
        /// </summary>
        public static VersionBasedFirmwareVersion FromFirmwareVersionStruct(USB_FIRMWARE_VERSION_TYPE version)
        {
            return new VersionBasedFirmwareVersion(version.MAJOR, version.MINOR, version.BUILD);
        }

        public Version Version { get; }
        public bool Updateable { get; set; }
        public UpdateState UpdateState { get; private set; }
        /// <summary>
        /// Shows three parts only; a Version built from three numbers has no revision.
        /// </summary>
        public string PresentableString => $"{Version.Major}.{Version.Minor}.{Version.Build}";

        public void SetUpdateState(UpdateState state)
        {
            UpdateState = state;
        }

        public void CompareAndSetUpdateState(Version newest)
        {
            int compare = Version.CompareTo(newest);
            // For example, 1.2.3 against a newest of 1.3.0 gives OutDated, an equal version gives
            // Official, and a newer one gives Beta. A null newest also compares greater, which
            // gives Beta.
            UpdateState = compare < 0 ? UpdateState.OutDated : compare == 0 ? UpdateState.Official : UpdateState.Beta;
        }

        // The devices' rule: too old but updatable is pending, so initialization stops and the update can run.
        public void CheckVersusOnline(List<Enum> firmwareIdentifiers)
        {
            SoftwareUpdateService.CheckFirmwareVersionVsOnline(firmwareIdentifiers, this);
            // Only UnsupportedTooOld combined with Updateable is changed; any other state stays as
            // the online check left it.
            if (UpdateState == UpdateState.UnsupportedTooOld && Updateable)
            {
                UpdateState = UpdateState.pending;
            }
        }
    }
}
