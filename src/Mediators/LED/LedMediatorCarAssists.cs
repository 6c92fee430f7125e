/*
 * Holds the car-assist toggles, each keyed by a SimDeviceType, and a single green-flag toggle.
 * Init subscribes every assist toggle so that any state change calls
 * LEDEffectService.OnEffectSetupChanged, which lets the LED effect setup react without polling.
 * Other code then asks per device type whether any assist is on, and reads or sets the green-flag
 * toggle through this mediator. Init must run before toggle changes can reach the LED service. The
 * lifecycle overrides for saved settings and disabling do nothing here.
 */
using System.Collections.Generic;
using Display.LED;
using QuavaVex.Services;
using QuavaVex.SimSportsDevices;
using Race_Hub_Scripts.SimSportsDevices.XML;
using UnityEngine;

namespace Mediators.LED
{
    [System.Serializable]
    public class LedMediatorCarAssists : SubPanelMediatorBase
    {
        /// <summary>
        /// A device type may appear in several entries. Each entry's Val is the toggle button for
        /// that device's assist.
        /// </summary>
        [SerializeField] private List<SerializableKeyValuePair<SimDeviceType, ToggleButtonHandler>> carAssistToggles = new List<SerializableKeyValuePair<SimDeviceType, ToggleButtonHandler>>();
        [SerializeField] private ToggleButtonHandler greenFlagToggle;

        public override void Init()
        {
            foreach (var carAssistToggle in carAssistToggles)
            {
                // The toggle state passed in is ignored; every change, on or off, triggers the
                // same notification.
                carAssistToggle.Val.AddToToggleButtonDelegate(state => LEDEffectService.OnEffectSetupChanged());
            }
        }

        public override void GetSavedSettings() { }

        public override void OnSubPanelDisable() { }

        /// <summary>
        /// Scans every entry and returns true at the first toggle of this device type that is on.
        /// It returns false when the list is empty or no matching toggle is on.
        /// </summary>
        public bool GetDeviceAnyCarAssistsState(SimDeviceType deviceType)
        {
            foreach (var carAssistToggle in carAssistToggles)
            {
                if (carAssistToggle.Key == deviceType && carAssistToggle.Val.GetButtonState())
                {
                    return true;
                }
            }

            return false;
        }

        public bool GetGreenFlagState()
        {
            return greenFlagToggle.GetButtonState();
        }

        public void SetGreenFlagState(bool state)
        {
            greenFlagToggle.SetButtonState(state, true);
        }

        public void PlaySteeringWheelGreenFlagDemo()
        {
            // No steering-wheel LED output exists, so the request is only logged.
            ErrorInformer.AddMessage("Steering wheel green flag demo requested");
        }
    }
}
