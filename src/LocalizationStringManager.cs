/*
 * Gives a static lookup from a SimDeviceType to its localized string, using the enum localizer
 * serialized on the singleton instance.
 */
using QuavaVex.SimSportsDevices;
using ServicesAndManagers;
using UnityEngine;

public class LocalizationStringManager : SingletonMonoBehaviour<LocalizationStringManager>
{
    [SerializeField]
    private EnumLocalizer<SimDeviceType> simDeviceTypeLocalizer;

    public static string GetSimDeviceTypeLocalizedString(SimDeviceType simDeviceType)
    {
        // Returns null when no localizer is assigned.
        return Instance.simDeviceTypeLocalizer?.GetLocalizedStringToString(simDeviceType);
    }
}
