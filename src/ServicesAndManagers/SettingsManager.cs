/*
 * Stores enum-valued settings in Unity PlayerPrefs under the setting's name and raises a static
 * event after each write.
 */
using System;
using Race_Hub_Scripts.Events;
using UnityEngine;

namespace ServicesAndManagers
{
    public static class SettingsManager
    {
        public static event EventHandler<RaceHubSettingChangedEventArgs> RaceHubSettingChangedEvent;

        public static T GetEnumSetting<T>(RaceHubSettingsEnum setting) where T : struct, Enum
        {
            // An unset key reads as -1, which becomes that raw number as T even if T defines no
            // such member.
            return (T)Enum.ToObject(typeof(T), PlayerPrefs.GetInt(setting.ToString(), -1));
        }

        public static void SetEnumSetting<T>(RaceHubSettingsEnum setting, T value) where T : struct, Enum
        {
            PlayerPrefs.SetInt(setting.ToString(), Convert.ToInt32(value));
            // Saved to disk before subscribers are told; the event is raised with a null sender.
            PlayerPrefs.Save();
            RaceHubSettingChangedEvent?.Invoke(null, new RaceHubSettingChangedEventArgs(setting, value));
        }
    }
}
