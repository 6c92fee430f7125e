/*
 * Classifies a firmware version against a supported range that is inclusive at both ends, with no
 * upper limit when maximum is null.
 */
using System;
using Assets.Race_Hub_Scripts.SimSportsDevices.DataObjects.FirmwareVersions;
using QuavaVex.Services.SoftwareUpdate;

namespace Race_Hub_Scripts.SimSportsDevices
{
    public class SimSportsDeviceSupportedVersions
    {
        private readonly Version minimum;
        private readonly Version maximum;

        public SimSportsDeviceSupportedVersions(Version minimum, Version maximum)
        {
            this.minimum = minimum;
            this.maximum = maximum;
        }

        public UpdateState CompareWithFirmwareVersion(Version version)
        {
            // With minimum 1.2 and maximum 2.0, version 1.1 is too old, 2.1 is too new, and 1.2 or
            // 2.0 is official.
            if (version < minimum)
            {
                return UpdateState.UnsupportedTooOld;
            }
            if (maximum != null && version > maximum)
            {
                return UpdateState.UnsupportedTooNew;
            }
            return UpdateState.Official;
        }

        public UpdateState CompareWithFirmwareVersion(VersionBasedFirmwareVersion version)
        {
            // Unwraps the firmware version object and applies the same check.
            return CompareWithFirmwareVersion(version.Version);
        }
    }
}
