using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using QuavaVex.SimSportsDevices;
using QuavaVex.SimSportsDevices.Devices;
using QuavaVex.SimSportsDevices.Manager;
using Assets.Race_Hub_Scripts.Services.SimData;
using Display.LED;
using Display.Profile;
using Display.ProfileCoreLogic;
using Mediators.LED;
using MyBox;
using Race_Hub_Scripts.Events;
using Race_Hub_Scripts.SimSportsDevices.XML;
using Race_Hub_Scripts.UIManager;
using ServicesAndManagers;
using UnityEngine;
using UnityEngine.Serialization;

namespace Mediators.LedRendering
{
    
	public class LedMediatorMaster: SingletonMonoBehaviour<LedMediatorMaster>, IMasterMediator
	{
		[FormerlySerializedAs("ledCarAssistsMediator")] [SerializeField] private LedMediatorCarAssists ledMediatorCarAssists;
		[SerializeField] private LedMediatorBase ledMediatorBase;
		[SerializeField] private LedMediatorBrightness ledMediatorBrightness;
		[SerializeField] private LedMediatorIdleMode ledMediatorIdleMode;
		
		[SerializeField] private ContentPanelHandler _contentPanelHandler;
		
		[SerializeField] private bool useLEDRenderingInBuild;
		[SerializeField] private bool useLEDRenderingInEditor;
		[SerializeField] private DeviceIdleModeEffect deviceIdleModeEffect;
		[SerializeField] private List<SerializableKeyValuePair<DeviceIdleModeEffect, GameObjectAndName>>  idleEffects;

		[SerializeField] private LedMediatorState mediatorStateDesired = LedMediatorState.Idle;
		
		[SerializeField] private LedMediatorState _mediatorStateCurrent;
		public LedMediatorState mediatorStateCurrent
		{
			get => _mediatorStateCurrent;
			private set
			{
				_mediatorStateCurrent = value;
			}}

		public static bool isRunning;
		public static bool RenderIdleMode { get; private set; }
		
		private bool deviceLedIdleModeChanged;
		private bool deviceLedIdleRunning;
		
		[SerializeField] private SliderHandler idleModeBrightnessSlider;
		/// <summary>
		/// current brightness of the idle mode
		/// </summary>
		public static float IdleModeBrightness = 1f;

		[SerializeField] private List<SimDeviceClass> deviceClassesLedAllowed;
		[FormerlySerializedAs("ledCameras")] [SerializeField] private List<CameraRendererCameraIdentifier> ledRenderCameras;
		/// <summary>
		/// flag that can be checked elsewhere if effect is needed on program close
		/// </summary>
		public bool hasSetColorOnQuit;

		private readonly List<SubPanelMediatorBase> _subPanelMediators = new List<SubPanelMediatorBase>();

		private bool ledRenderAllowed = true;

		[ReadOnly]
		[SerializeField] private bool panelActivated;

		private void Awake()
		{
			// Starts as closed until OnPanelEnable runs; UpdateMenuPanel passes this state on.
			panelActivated = false;
		}

		void Start()
		{
			LEDEffectService.AddEffectUpdatedAction(ProfilesUpdated);

			////get idle setting from player settings
			deviceIdleModeEffect =
				SettingsManager.GetEnumSetting<DeviceIdleModeEffect>(RaceHubSettingsEnum.LedIdleMode);

			////make sure we have an actual stored enum creat default if setting is error
			if (!Enum.IsDefined(typeof(DeviceIdleModeEffect), deviceIdleModeEffect))
			{
				// Falls back to Random and writes it back, so the stored setting is a defined
				// value from then on.
				deviceIdleModeEffect = DeviceIdleModeEffect.Random;
				SettingsManager.SetEnumSetting(RaceHubSettingsEnum.LedIdleMode, deviceIdleModeEffect);
			}

			//// add the delegate to the idle mode brightness slider
			idleModeBrightnessSlider.AddToSliderDelegate((value) =>
			{
				OnIdleModeBrightnessSliderDrag(value);
				////additional code to return percentage text
				return ((int) (value * 100f)).ToString() + "%";
			});
			
			//// add the delegate to the idle mode brightness slider on drag end
			idleModeBrightnessSlider.AddToSliderDelegateDragEnd((value) =>
			{
				OnIdleModeBrightnessSliderDragEnd(value);
				////additional code to return percentage text
				return ((int) (value * 100f)).ToString() + "%";
			});

			////listen for changes on our idle mode setting
			SettingsManager.RaceHubSettingChangedEvent += OnSettingChanged;

			DeactivateDeviceLedIdleMode();
			
			// Cleared first so a second Start does not add duplicates; this order is also the
			// order of Init and GetSavedSettings calls.
			_subPanelMediators.Clear();
			_subPanelMediators.Add(ledMediatorBase);
			_subPanelMediators.Add(ledMediatorBrightness);
			_subPanelMediators.Add(ledMediatorCarAssists);
			_subPanelMediators.Add(ledMediatorIdleMode);

			foreach (var subPanelMediator in _subPanelMediators)
			{
				subPanelMediator.Init();
			}

			mediatorStateDesired = LedMediatorState.Idle;

			ProfileManagerHandler.LED.AddProfileChangeAction(OnProfileChange);

			GlobalDeviceManager.MediatorDeviceChangedEvent += DeviceChanged;
			ApplicationQuitManager.AddApplicationQuitAction(() => StartCoroutine(CO_waitForColorOnQuit()));
		}

		private void DeviceChanged(object sender, DeviceChangedEventArgs e)
		{
			CheckIdleModeActiveState();
		}

		void Update()
		{
			CheckMediatorAndLedRenderStates();

			////DEVICE IDLE MODE
			//// if our led idle mode changed and idle mode is enabled while mediator is idle activate idle mode
			if (deviceLedIdleModeChanged && deviceIdleModeEffect != DeviceIdleModeEffect.None &&
			    mediatorStateCurrent == LedMediatorState.Idle)
			{
				ActivateDeviceLedIdleMode();
			}
			else
			////if device idle mode is disabled disable idle mode
			if (deviceLedIdleModeChanged && deviceIdleModeEffect == DeviceIdleModeEffect.None)
			{
				DeactivateDeviceLedIdleMode();
			}

			//// reset our device led idle mode flag
			deviceLedIdleModeChanged = false;

			//// if this is true, then we want to render and the mediator is no longer in quitting state
			bool newLedRenderAllowed =
				(mediatorStateCurrent == LedMediatorState.Idle && deviceIdleModeEffect != DeviceIdleModeEffect.None) ||
				mediatorStateCurrent == LedMediatorState.Game;
			
			// The camera render state is pushed only when it changes, not every frame.
			if (newLedRenderAllowed != ledRenderAllowed)
			{
				ledRenderAllowed = newLedRenderAllowed;
				
				// set our camera rendering state to the new state
				CameraRenderer.SetRenderAllowedStateForCameras(ledRenderCameras, ledRenderAllowed);
			}
		}

		public void OnPanelEnable()
		{
			panelActivated = true;
			
			// An open LED panel shows no idle effects; closing it asks for Idle again.
			ChangeDesiredMediatorState(LedMediatorState.IdleNoEffects);
			
			GetSavedSettings();
			// The first connected device with LEDs enables the idle menu button and ends the loop.
			foreach (var device in GlobalDeviceManager.ConnectedSimSportsDevices)
			{
				if (device.Value.HasLeds())
				{
					ledMediatorIdleMode.idleMenuButton.SetInteractable(true);
					return;
				}
			}

			ledMediatorIdleMode.idleMenuButton.SetInteractable(false);
		}

		public void OnPanelDisable()
		{
			panelActivated = false;
			
			ChangeDesiredMediatorState(LedMediatorState.Idle);
		}

		public void OnSubPanelEnable(GameObject subPanel)
		{
			foreach (var subPanelMediator in _subPanelMediators)
			{
				// Sub-panel mediators without a sub-panel never receive enable or disable calls.
				if (subPanelMediator.subPanel == null) continue;
				
				if (subPanelMediator.subPanel.Equals(subPanel))
				{
					subPanelMediator.OnSubPanelEnable();
				}
			}
		}
		
		public void OnSubPanelDisable(GameObject subPanel)
		{
			foreach (var subPanelMediator in _subPanelMediators)
			{
				if (subPanelMediator.subPanel == null) continue;
				
				if (subPanelMediator.subPanel.Equals(subPanel))
				{
					subPanelMediator.OnSubPanelDisable();
				}
			}
		}

		private void GetSavedSettings()
		{
			foreach (var subPanelMediator in _subPanelMediators)
			{
				subPanelMediator.GetSavedSettings();
			}
		}

		public void UpdateMenuPanel(bool defaultLEDActive)
		{
			MenuPanel layerType =  defaultLEDActive ? MenuPanel.LED_MENU_TYPE : MenuPanel.LED_OVERRIDE;
			_contentPanelHandler.SetStartIndex(ContentPanelType.LEDCONFIG, EnumUtil.EnumToInt(layerType), panelActivated);
		}

		#region LED profile

		/// <summary>
		/// Once the default has been updated, we save the profile to the default
		/// </summary>
		public static void ProfilesUpdated()
		{
			var currentProfile = LEDEffectService.Instance.BuildProfileFromCurrentSetup();
			// The profile built from the current setup always overwrites the one with id
			// "Default", which is then made current by index 0 and set as the default.
			currentProfile.id = "Default";
			
			ProfileManagerHandler.LED.UpdateOrAddProfile(currentProfile, false);
			
			ProfileManagerHandler.LED.SetCurrentProfile(0);
			ProfileManagerHandler.LED.SetDefaultProfileToCurrent();
		}

		private void OnProfileChange()
		{
			SetIdleModeBrightness();
			SetIdleModeBrightnessSlider();
		}
		
		
		////Get and save our idle brightness when profiles are changed
		private void SetIdleModeBrightness()
		{
			var newProfile = ProfileManagerHandler.LED.GetCurrentProfile();
			
			DefaultLEDSerializables single = newProfile.GetSerializablesSingle();
			// A profile without single serializables leaves IdleModeBrightness at its previous
			// value.
			if (single == null || single.IsNull())
			{
				return;
			}

			IdleModeBrightness = single.idleModeBrightness;
		}

		#endregion
		
		/// <summary>
		/// sets our idle mode slider from the settings and saved profile
		/// </summary>
		private void SetIdleModeBrightnessSlider()
		{
			// Maps the stored raw brightness into the slider's normalized range using the same raw
			// limits as the brightness sub-panel.
			float normalizedBrightness = NormalizationUtil.GetNormalizedValue(IdleModeBrightness,
				ledMediatorBrightness.rawRangeMin, ledMediatorBrightness.rawRangeMax, false, false);

			// The slider only takes input while an idle effect is selected.
			idleModeBrightnessSlider.SetInteractable(deviceIdleModeEffect != DeviceIdleModeEffect.None);
			idleModeBrightnessSlider.SetSliderValue(normalizedBrightness, true, false);
		}

		private void OnIdleModeBrightnessSliderDrag(float normalizedBrightness)
		{
			IdleModeBrightness = ledMediatorBrightness.CalculateBrightnessValue(normalizedBrightness);
		}
		
		private void OnIdleModeBrightnessSliderDragEnd(float normalizedBrightness)
		{
			IdleModeBrightness = ledMediatorBrightness.CalculateBrightnessValue(normalizedBrightness);
			// A profile is saved only when the drag ends; during the drag only the static value
			// changes.
			ProfilesUpdated();
		}

		/// <summary>
		/// Main Update function, checks our different states and sees if any changes need to happen
		/// </summary>
		private void CheckMediatorAndLedRenderStates()
		{
			CheckMediatorState();
			
			//// activate device led idle mode if idle mode isn't currently running with a state of none
			////if the mediator is idle and there's not an idle effect running always run the idle effect
			if (mediatorStateCurrent == LedMediatorState.None && deviceLedIdleRunning)
			{
				DeactivateDeviceLedIdleMode();
			}
			else if (mediatorStateCurrent == LedMediatorState.Idle && !deviceLedIdleRunning)
			{
				ActivateDeviceLedIdleMode();
			}
			else if (mediatorStateCurrent == LedMediatorState.IdleNoEffects && deviceLedIdleRunning)
			{
				DeactivateDeviceLedIdleMode();
			}
	
			////Check if we can actually render and play led effects
			if ((useLEDRenderingInBuild && !Application.isEditor) || (Application.isEditor && useLEDRenderingInEditor))
			{
				if (Application.isPlaying)
				{
					isRunning = true;
					return;
				}
			}
	
			isRunning = false;
		}
		
		////Started when showing the Idle mode
		private void ActivateDeviceLedIdleMode()
		{
			////stop any currently running effects on all devices
			LEDEffectService.StopEffects(SimDeviceType.None);
			
			////stop all game objects
			DeactivateDeviceLedIdleMode();
			
			foreach (var item in idleEffects)
			{
				if (item.Key == deviceIdleModeEffect)
				{
					if (deviceIdleModeEffect == DeviceIdleModeEffect.Random)
					{
						// Unity's integer Random.Range excludes its upper bound, so the index runs
						// from 1 to Count - 2; with 5 entries that is 1, 2 or 3, and index 0 is
						// never picked.
						int randomValue = UnityEngine.Random.Range(1, idleEffects.Count - 1);
						idleEffects[randomValue].Val.gameObject.SetActive(true);
					}
					else
					{
						item.Val.gameObject.SetActive(true);
					}

					break;
				}
			}

			deviceLedIdleRunning = true;
		}
		private void DeactivateDeviceLedIdleMode()
		{
			foreach (var item in idleEffects)
			{
				item.Val.gameObject.SetActive(false);
			}

			deviceLedIdleRunning = false;
		}

		private void CheckMediatorState()
		{
			// Quitting is checked first, so it wins over a running sim, lost focus and the desired
			// state.
			if (ApplicationQuitManager.IsQuitting)
			{
				mediatorStateCurrent = LedMediatorState.Quitting;
				return;
			}

			if(GlobalData.IsASimRunning)
			{
				mediatorStateCurrent = LedMediatorState.Game;
			}
			else
			if(!Application.isFocused)
			{
				// Without focus the LEDs go Blank when idle effects are off, and Background
				// otherwise.
				mediatorStateCurrent = deviceIdleModeEffect == DeviceIdleModeEffect.None ? LedMediatorState.Blank : LedMediatorState.Background;
			}
			else
			if(mediatorStateDesired == LedMediatorState.Idle && deviceIdleModeEffect == DeviceIdleModeEffect.None)
			{
				mediatorStateCurrent = LedMediatorState.IdleNoEffects;
			}
			else
			{
				mediatorStateCurrent = mediatorStateDesired;
			}

			RenderIdleMode = mediatorStateCurrent == LedMediatorState.Idle && deviceIdleModeEffect != DeviceIdleModeEffect.None;
		}

		public static void ChangeDesiredMediatorState(LedMediatorState newState)
		{
			//// when quitting never change the effect state
			if (Instance.mediatorStateDesired == LedMediatorState.Quitting) { return; }

			Instance.mediatorStateDesired = newState;
		}

		public void ChangeDesiredMediatorStateFromUI(int newState)
		{
			// The UI passes the numeric value of a LedMediatorState member.
			ChangeDesiredMediatorState((LedMediatorState)newState);
		}

		private void OnSettingChanged(object sender, RaceHubSettingChangedEventArgs args)
		{
			if (!Equals(args.Setting, RaceHubSettingsEnum.LedIdleMode))
			{
				return;
			}

			////get idle setting from player settings
			DeviceIdleModeEffect newDeviceIdleModeState = (DeviceIdleModeEffect) args.Value;

			////only act if the setting is actually new
			if (newDeviceIdleModeState == deviceIdleModeEffect)
			{
				return;
			}

			////set local var to new value
			deviceIdleModeEffect = newDeviceIdleModeState;
			////our idle mode option was just changed, set this flag so our update function handles things better
			deviceLedIdleModeChanged = true;
		}

		/// <summary>
		/// Return our game object and name for all the idle mode effects
		/// </summary>
		/// <returns></returns>
		public static List<SerializableKeyValuePair<DeviceIdleModeEffect, GameObjectAndName>> GetDeviceIdleEffects()
		{
			return Instance.idleEffects;
		}

		/// <summary>
		/// Check if an effect is allowed with our current device
		/// </summary>
		/// <param name="simDeviceClass"></param>
		/// <returns></returns>
		public static bool CheckIfDeviceLEDEffectAllowed(SimDeviceClass simDeviceClass)
		{
			bool effectAllowed = false;
			// Only exact class matches in deviceClassesLedAllowed allow an effect; an empty list
			// allows none.
			foreach (var classType in Instance.deviceClassesLedAllowed)
			{
				//// if name matches, this device has an LED
				if (simDeviceClass == classType)
				{
					effectAllowed = true;

					break;
				}
			}

			return effectAllowed;
		}

		/// <summary>
		/// Check if we have connected devices and toggle our idle selection based on if device has led strip
		/// </summary>
		private void CheckIdleModeActiveState()
		{
			foreach (var device in GlobalDeviceManager.ConnectedSimSportsDevices)
			{
				if (device.Value.HasLeds())
				{
					ledMediatorIdleMode.idleMenuButton.SetInteractable(true);
					return;
				}
			}

			ledMediatorIdleMode.idleMenuButton.SetInteractable(false);
		}

		public static bool GetDeviceAnyAssistsState(SimDeviceType deviceType)
		{
			return Instance.ledMediatorCarAssists.GetDeviceAnyCarAssistsState(deviceType);
		}

		public bool GetFlagDemoState()
		{
			return ledMediatorCarAssists.GetGreenFlagState();
		}

		public void SetFlagDemoState(bool state)
		{
			ledMediatorCarAssists.SetGreenFlagState(state);
		}

		public void PlaySteeringWheelFlagDemo()
		{
			ledMediatorCarAssists.PlaySteeringWheelGreenFlagDemo();
		}

		/// <summary>
		/// Get our device idle mode effect enum.
		/// </summary>
		/// <returns></returns>
		public static DeviceIdleModeEffect GetCurrentIdleEffect()
		{
			return Instance.deviceIdleModeEffect;
		}

		#region QUITTING

		/// <summary>
		/// Our coroutine function that waits 2 frames before setting our quit color flag
		/// </summary>
		/// <returns>IEnumerator</returns>
		public IEnumerator CO_waitForColorOnQuit()
		{
			// wait two frames just to be safe
			yield return new WaitForEndOfFrame();
			yield return new WaitForEndOfFrame();
			
			// Set two frames after the coroutine starts, so anything waiting on this flag sees it
			// only after those frames have ended.
			Instance.hasSetColorOnQuit = true;
		}
		#endregion
	}

    /// <summary>
    /// fairly basic class to store the GameObject and a name, used for the Idle modes
    /// </summary>
    [Serializable]
    public class GameObjectAndName
    {
	    public GameObject gameObject;
	    public string displayName;
    }
    
}
