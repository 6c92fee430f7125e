/*
 * Carries a changed setting and its new value, boxed as object, from
 * SettingsManager.SetEnumSetting to subscribers of its change event.
 */
using System;
using ServicesAndManagers;

namespace Race_Hub_Scripts.Events
{
    public class RaceHubSettingChangedEventArgs : EventArgs
    {
        public RaceHubSettingsEnum Setting { get; }
        public object Value { get; }

        public RaceHubSettingChangedEventArgs(RaceHubSettingsEnum setting, object value)
        {
            Setting = setting;
            Value = value;
        }
    }
}
