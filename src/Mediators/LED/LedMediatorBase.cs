using QuavaVex.SimSportsDevices;
using QuavaVex.SimSportsDevices.Manager;
using Mediators.LedRendering;
using ServicesAndManagers;
using UnityEngine;

namespace Mediators.LED
{
	[System.Serializable]
	public class LedMediatorBase : SubPanelMediatorBase
	{
		[SerializeField] private ToggleGroupHandler _toggleGroupHandler;
		[SerializeField] private GameObject wheelbaseObjects;
		[SerializeField] private GameObject wheelbaseToggle;
		[SerializeField] private GameObject pedalsObjects;
		[SerializeField] private GameObject pedalsToggle;

		private bool pedalHasLEDs = false;
		private bool wheelbaseHasLEDs = false;
		private bool SubPanelActivated = false;
		private Vector3 toggleStartPos;

		public override void Init()
		{
			_toggleGroupHandler.AddToggleAction(OnPanelToggle);
			// Device events are ignored until the sub panel is enabled, and OnSubPanelEnable
			// refreshes the UI to catch up.
			GlobalDeviceManager.MediatorDeviceChangedEvent += OnDeviceChangedEvent;
			UpdateUI();
		}

		private void OnDeviceChangedEvent(object sender, DeviceChangedEventArgs deviceChangedEventArgs)
		{
			if(SubPanelActivated == false) return;
			if (deviceChangedEventArgs.deviceIdentifier.DeviceType == SimDeviceType.none) return;
			UpdateUI();
			ShowConnectedDevice(deviceChangedEventArgs);
		}

		private void UpdateUI()
		{
			// The null check runs first, so connected and HasLEDs are never read on a missing
			// device.
			pedalHasLEDs = MediatorPedalsMaster.CurrentPedal != null && MediatorPedalsMaster.CurrentPedal.connected && MediatorPedalsMaster.CurrentPedal.HasLeds();
			wheelbaseHasLEDs = WheelbaseDataMediator.GetCurrentSimSportsWheelbase() != null && WheelbaseDataMediator.GetCurrentSimSportsWheelbase().connected && WheelbaseDataMediator.GetCurrentSimSportsWheelbase().HasLeds();
			
			ShowNone(!pedalHasLEDs && !wheelbaseHasLEDs);
			// True when exactly one device has LEDs. No choice is needed then, so the toggle group
			// is hidden.
			ShowOne(pedalHasLEDs ^ wheelbaseHasLEDs);
			ShowBoth(pedalHasLEDs && wheelbaseHasLEDs);
		}

		private void ShowNone(bool state)
		{
			// When neither device has LEDs, the menu panel is turned off.
			SingletonMonoBehaviour<LedMediatorMaster>.Instance.UpdateMenuPanel(!state);
		}

		private void ShowOne(bool state)
		{
			_toggleGroupHandler.gameObject.SetActive(!state);
			if (!state)
			{
				_toggleGroupHandler.SetToggleGroupVisibilityState(false);
			}
		}

		/// <summary>
		/// We have to show some page, so which needs to be define the visibility of, in this case it is the LED page
		/// So we set the visibility to the actual toggle group option then
		/// </summary>
		/// <param name="state"></param>
		private void ShowBoth(bool state)
		{
			_toggleGroupHandler.SetToggleGroupVisibilityState(state);
			if (state == true)
			{
				// Toggle false shows the wheelbase and true shows the pedals, as in OnPanelToggle.
				_toggleGroupHandler.SetToggleState(_toggleGroupHandler.GetToggleStateAsBool(), false);
				SetPossibleDevicesState(!_toggleGroupHandler.GetToggleStateAsBool(), _toggleGroupHandler.GetToggleStateAsBool());
			}
			else
			{
				// Without both devices, only the one that has LEDs is shown, or neither.
				SetPossibleDevicesState(wheelbaseHasLEDs, pedalHasLEDs);
			}
		}

		private void ShowConnectedDevice(DeviceChangedEventArgs deviceChangedEventArgs)
		{
			if (SubPanelActivated == false) return;
			switch (deviceChangedEventArgs.deviceIdentifier.DeviceType)
			{
				case SimDeviceType.Wheelbase:
					// A wheelbase event moves the page to the pedals only when a pedal with LEDs
					// is there to show; otherwise the layout set by UpdateUI stays.
					if (pedalHasLEDs)
					{
						_toggleGroupHandler.SetToggleState(true, false);
						SetPossibleDevicesState(false, true);
						CheckPedalState();
					}
				break;
				case SimDeviceType.Pedal:
					// Only a pedal removal moves the page to the wheelbase. Adding a pedal keeps
					// the layout set by UpdateUI.
					if (deviceChangedEventArgs.eventType == DeviceChangedEventType.Removed)
					{
						_toggleGroupHandler.SetToggleState(false, false);
						SetPossibleDevicesState(true, false);
						CheckPedalState();
					}
				break;
			}
		}

		private void OnPanelToggle(bool state)
		{
			_toggleGroupHandler.SetToggleState(state, false); //Since this is the point of visualisation we don't want to save it again
			SetPossibleDevicesState(!state, state);
			// Must run after the objects are activated, because it reads pedalsObjects.activeSelf.
			CheckPedalState();
		}

		private void CheckPedalState()
		{
			// If the pedals models are active in the scene then they have to be moved into view position before the effect starts
			if (pedalsObjects.activeSelf)
			{
				MediatorPedalsMaster.Move3DModelToFixedTransform();
			}
		}
		
		private void SetPossibleDevicesState(bool wheelbaseState, bool pedalState)
		{
			wheelbaseObjects.SetActive(wheelbaseState);
			wheelbaseToggle.SetActive(wheelbaseState);
			pedalsObjects.SetActive(pedalState);
			pedalsToggle.SetActive(pedalState);
		}

		public override void OnSubPanelEnable()
		{
			UpdateUI();
			Mediators.LedRendering.LedMediatorMaster.ChangeDesiredMediatorState(LedMediatorState.IdleNoEffects);
			SubPanelActivated = true;
			// Moves the pedal models into place if UpdateUI left the pedals side active.
			CheckPedalState();
		}
		
		public override void OnSubPanelDisable()
		{
			SubPanelActivated = false;
		}

		public override void GetSavedSettings() { }
	}
}
