/*
 * Maps enum values to localized strings through a serializable list of pairs. It returns the first
 * matching pair's localized text, or the enum member's name when no pair matches.
 */
using System;
using System.Collections.Generic;
using Race_Hub_Scripts.SimSportsDevices.XML;
using UnityEngine.Localization;

[Serializable]
public class EnumLocalizer<TEnum> where TEnum : struct, Enum
{
    public List<SerializableKeyValuePair<TEnum, LocalizedString>> localizedStrings = new List<SerializableKeyValuePair<TEnum, LocalizedString>>();

    public string GetLocalizedStringToString(TEnum value)
    {
        foreach (var pair in localizedStrings)
        {
            // With duplicate keys in the list, the first pair wins.
            if (EqualityComparer<TEnum>.Default.Equals(pair.Key, value))
            {
                return pair.Val.GetLocalizedString();
            }
        }
        return value.ToString();
    }
}
