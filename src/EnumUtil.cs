/*
 * Small enum helpers: joining enum names into one key string, converting an enum to int, and
 * mapping a pedal calibration mode to its matching feature.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Race_Hub_Scripts.SimSportsDevices.DataObjects.Pedals;

public static class EnumUtil
{
    public static string GetStringFromEnums(params Enum[] enums)
    {
        // Names are joined with no separator; for example PedalInputArea.Primary and
        // PedalInputArea.DeadzoneLow give "PrimaryDeadzoneLow".
        return string.Concat(enums.Select(x => x.ToString()));
    }

    public static string GetStringFromEnums(List<Enum> enums)
    {
        return GetStringFromEnums(enums.ToArray());
    }

    public static int EnumToInt<T>(T value) where T : struct, Enum
    {
        // Convert.ToInt32 throws OverflowException when the underlying value does not fit in an
        // int.
        return Convert.ToInt32(value);
    }

    public static PedalFeatureType PedalCalibrationModeToPedalFeature(PedalCalibrationModeType mode)
    {
        switch (mode)
        {
            case PedalCalibrationModeType.Manual:
                return PedalFeatureType.CalibrationModeManual;
            case PedalCalibrationModeType.Automatic:
                return PedalFeatureType.CalibrationModeAutomatic;
            default:
                // Any mode other than Manual or Automatic throws.
                throw new ArgumentOutOfRangeException(nameof(mode), mode, null);
        }
    }
}
