using System;
using System.Collections.Generic;
using System.Linq;
using QuavaVex.SimSportsDevices.Devices.Pedals;
using Assets.Race_Hub_Scripts.SimSportsDevices.DataObjects;
using AwesomeCharts;
using Handlers.Pedals;
using MyBox;
using Race_Hub_Scripts.SimSportsDevices.XML;
using Race_Hub_Scripts.SimSportsDevices.XML.Pedals;
using ServicesAndManagers.ProfileManagers;
using UnityEngine;

namespace Mediators.Pedals
{
	/// <summary>
	/// Calibration range values for a pedal axis, held as plain floats.
	/// </summary>
	public record PedalCalibrationRangeInfo
	{
		public float CalibrationRangeMin;
		public float CalibrationRangeMax;
		public float CalibrationRangeNeeded;
	}
		
	[Serializable]
	public class MediatorPedalMaps : SubPanelMediatorBase
	{
		[SerializeField] private List<SerializableKeyValuePair<PedalPin, PedalMapDataHandler>> listPedalMaps;
		[SerializeField] private ToggleButtonHandler toggleButton;
		[SerializeField] private CanvasGroup canvasGroup;
		[SerializeField] private ButtonColorHandler buttonColorHandlerGraphEditorPoints;
		
		public bool pedalMapsToggleState = false;
		private bool _isSaving = false;
		
		/// <summary>
		/// Each map starts disabled until GetSavedSettings applies the toggle state saved in the
		/// profile.
		/// </summary>
		public override void Init()
		{
			foreach (SerializableKeyValuePair<PedalPin, PedalMapDataHandler> pair in listPedalMaps)
			{
				PedalMapDataHandler pedalMapDataHandler = pair.Val;
				if (pedalMapDataHandler == null) continue;
				pedalMapDataHandler.Init(pair.Key);
				// Every drag update goes straight to the device, but the profile is saved only
				// once the edit ends.
				pedalMapDataHandler.AddPedalEditedAction(SetResponseCurveInBackend);
				pedalMapDataHandler.AddPedalEditedEndAction(OnPedalMapEditEnd);
				pedalMapDataHandler.SetPedalMapEnabledState(false);
				pedalMapDataHandler.SetButtonColorHandlerInGraphEditor(buttonColorHandlerGraphEditorPoints);
			}

			MediatorPedalsMaster.AddPanelEnableAction(OnPanelEnable);
			MediatorPedalsMaster.AddPanelDisableAction(OnPanelDisable);
			MediatorPedalsMaster.AddDeviceArgsChangedAction(OnNewDeviceArgsEvent);
			toggleButton.AddToToggleButtonDelegate(OnPedalMapsToggleClicked);
		}

		private void OnPanelEnable()
		{
			// Live input is subscribed only while the panel is shown, and OnPanelDisable removes
			// it again.
			MediatorPedalsMaster.AddInputHolderChangedAction(OnNewPedalInputEvent);
		}

		private void OnPanelDisable()
		{
			MediatorPedalsMaster.RemoveInputHolderChangedAction(OnNewPedalInputEvent);
		}

		public override void OnSubPanelDisable()
		{
			if (MediatorPedalsMaster.pedalFound == false) return;
		}

		public override void GetSavedSettings()
		{
			//Clutch axis is not as default a part of the CSV profiles, so if the clutch is connected we have to set the UI accordingly afterwards
			SetUIClutchState(MediatorPedalsMaster.CurrentPedal.ClutchConnected);
			
			// This return comes after the clutch visibility update, so the clutch graph follows
			// the hardware even when no pedal is found.
			if (MediatorPedalsMaster.pedalFound == false) return;

			SimSportsPedalProfileXML profile = PedalProfileManager.GetProfile(MediatorPedalsMaster.CurrentPedal.currentProfileGuid); 
			if (profile == null)
			{
				profile = PedalProfileManager.GetDefaultProfileForPedal(MediatorPedalsMaster.CurrentPedal);
			}

			toggleButton.SetButtonState(profile.pedalMapToggleState, true);
			SetPedalMapsEnabledStateInUI(profile.pedalMapToggleState);
			
			// With no stored profile, the default profile sets both the toggle and the graphs.
			ApplyCurrentPedalProfileToPedalMapGraph();
		}
		
		private void OnNewPedalInputEvent(PedalInputHolder[] inputHolders)
		{
			// The holders are matched to listPedalMaps by position. A holder past the end of the
			// list throws, and a null handler is not skipped here.
			for (int j = 0; j < inputHolders.Length; j++)
			{
				PedalInputHolder inputHolder = inputHolders[j];
				listPedalMaps[j].Val.SetInputData(inputHolder.deadzone, inputHolder.responseCurve);
			}
		}

		private void OnNewDeviceArgsEvent(DevicePropertyEventArgs args)
		{
			SetUIClutchState(MediatorPedalsMaster.CurrentPedal.ClutchConnected);
		}

		/// <summary>
		/// Clutch UI is button assigned and not as standard CSV data
		/// So this has to be set within UI after CSV is read or CSV write
		/// So after a profile has been loaded or a profile has been saved
		/// </summary>
		/// <param name="state"></param>
		private void SetUIClutchState(bool state)
		{
			// Throws if listPedalMaps has no Clutch entry.
			listPedalMaps.First(x=> x.Key == PedalPin.Clutch).Val.gameObject.SetActive(state);
		}
		
		/// <summary>
		/// Sets the response curve in the backend and force feedback application when the user is dragging around points in the graph
		/// </summary>
		/// <param name="output">Data from the backend is integer based, 0-255 or 0-65535, so that's what we are providing</param>
		/// <param name="pedalPin">The specific pin being effected</param>
		public void SetResponseCurveInBackend(ushort[] output, PedalPin pedalPin)
		{
			SimSportsPedal pedal = MediatorPedalsMaster.CurrentPedal;
			if (pedal == null) return;
			
			int pinInt = (int)pedalPin;
			
			//We save the ui data so it can be accessed for the OEM Json
			pedal.analogSettings.AnalogPins[pinInt].responseCurveUiData = GetLineChartEntries(pedalPin);
			
			//Send the new data to the device
			pedal.analogService.SetFullResponseCurveWithAction(pinInt, output, true);
		}

		private void OnPedalMapEditEnd(PedalPin pedalPin)
		{
			if (MediatorPedalsMaster.pedalFound == false) return;
			MediatorPedalsMaster.SaveSettingsToCurrentPedal();
		}
		
		public List<LineEntry> GetLineChartEntries(PedalPin pedalPin)
		{
			// Indexing by the enum value assumes listPedalMaps is in PedalPin order.
			return listPedalMaps[(int)pedalPin].Val.GetLineChartEntries();
		}

		public void SetLineChartEntries(PedalPin pedalPin, List<LineEntry> entries)
		{
			PedalMapDataHandler pedalMapDataHandler = listPedalMaps[(int)pedalPin].Val;
			pedalMapDataHandler.SetLineChartEntries(entries);
			pedalMapDataHandler.ValidateGraphEditorValues();
		}
		
		private void ApplyCurrentPedalProfileToPedalMapGraph()
		{
			SimSportsPedalProfileXML profile = PedalProfileManager.GetProfile(MediatorPedalsMaster.CurrentPedal.currentProfileGuid)
				?? PedalProfileManager.GetDefaultProfileForPedal(MediatorPedalsMaster.CurrentPedal);
			if (profile == null) return;
			
			SetLineCharEntriesFromXmlData(PedalPin.Throttle, profile.throttleMapData);
			SetLineCharEntriesFromXmlData(PedalPin.Brake, profile.brakeMapData);
			SetLineCharEntriesFromXmlData(PedalPin.Clutch, profile.clutchMapData);
		}

		private void SetLineCharEntriesFromXmlData(PedalPin pin, PedalMapDataXML axisXMLData)
		{
			SetLineChartEntries(pin, axisXMLData.GetLineEntries());
		}

		public ushort[] GetPedalMapDataFromUiData(List<LineEntry> lineEntries, int pedalMapDataCount)
		{
			// The first handler's conversion is used for every pin.
			return listPedalMaps[0].Val.GetFirmwareDataFromUiData(lineEntries,  pedalMapDataCount);
		}

		private void OnPedalMapsToggleClicked(bool state)
		{
			if (MediatorPedalsMaster.pedalFound == false) return;
			
			SetPedalMapsEnabledStateInUI(state);
			// The backend call sets _isSaving before the save predicate is first checked, so the
			// save waits for the queued commands.
			SetPedalMapsEnabledStateInBackend(state);
			
			MediatorPedalsMaster.SaveSettingsToCurrentPedalWithPredicate(() => !_isSaving);
		}

		private void SetPedalMapsEnabledStateInBackend(bool state)
		{
			_isSaving = true;
				
			// Covers every PedalPin, including the clutch when none is fitted.
			foreach (PedalPin pin in Enum.GetValues(typeof(PedalPin)))
			{
				MediatorPedalsMaster.CurrentPedal.analogService.SetResponseCurveActiveState((int)pin, state);
			}

			// Queued behind the active-state commands, so _isSaving clears only once they have
			// been processed.
			MediatorPedalsMaster.CurrentPedal.analogService.AddDummyCommandToQueue(() => { _isSaving = false; });
		}

		private void SetPedalMapsEnabledStateInUI(bool state)
		{
			//Pedal maps
			foreach (SerializableKeyValuePair<PedalPin, PedalMapDataHandler> pair in listPedalMaps)
			{
				PedalMapDataHandler pedalMapDataHandler = pair.Val;
				if (pedalMapDataHandler == null) continue;
				// The calibration canvas group is switched off while maps are on, and back on when
				// they are off.
				pedalMapDataHandler.SetPedalMapEnabledState(state);
			}

			//Calibration UI
			canvasGroup.enabled = !state;
		}
		
		public bool GetPedalMapsToggleState() { return toggleButton.GetButtonState(); }
	}
}
