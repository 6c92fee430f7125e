/*
 * Follows the first connected, initialized pedal reported by the global device manager and fans
 * its events out to panel code through static action lists. Device property events arrive on the
 * device's worker thread, are queued, and are replayed in Update. Update also polls analog inputs
 * while listeners exist, and forwards each new input-holder array once. Opening and closing the
 * panel runs the enable and disable actions as a pair, and the enable step runs again whenever a
 * pedal appears while the panel is open. Static helpers save the current pedal's settings, either
 * right away or once a predicate holds.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Assets.Race_Hub_Scripts.SimSportsDevices.DataObjects;
using Mediators;
using Mediators.Pedals;
using QuavaVex.SimSportsDevices.Devices.Pedals;
using QuavaVex.SimSportsDevices.Manager;
using ServicesAndManagers;
using ServicesAndManagers.ProfileManagers;
using UnityEngine;

public class MediatorPedalsMaster : SingletonMonoBehaviour<MediatorPedalsMaster>, IMasterMediator
{
    [SerializeField] private MediatorPedalMaps mediatorPedalMaps;
    [SerializeField] private MediatorPedalsCalibration mediatorPedalsCalibration;
    [SerializeField] private Transform pedalModel;
    [SerializeField] private Transform pedalModelFixedTransform;

    /// <summary>
    /// Keeps the last followed pedal after it disconnects; pedalFound tells whether a pedal is
    /// connected now.
    /// </summary>
    public static SimSportsPedal CurrentPedal { get; private set; }
    public static bool pedalFound;

    /// <summary>
    /// Volatile so that every thread reads the latest value, including the write made from the
    /// queued command's callback.
    /// </summary>
    private volatile bool _isSaving;
    public bool IsSaving
    {
        get => _isSaving;
        private set => _isSaving = value;
    }

    private static readonly List<Action> _panelEnableActions = new List<Action>();
    private static readonly List<Action> _panelDisableActions = new List<Action>();
    private static readonly List<Action<PedalInputHolder[]>> _inputHolderChangedActions = new List<Action<PedalInputHolder[]>>();
    private static readonly List<Action<DevicePropertyEventArgs>> _deviceArgsChangedActions = new List<Action<DevicePropertyEventArgs>>();

    private readonly ConcurrentQueue<DevicePropertyEventArgs> _queuedDeviceArgs = new ConcurrentQueue<DevicePropertyEventArgs>();
    private readonly List<SubPanelMediatorBase> _subPanelMediators = new List<SubPanelMediatorBase>();
    private bool _panelOpen;
    /// <summary>
    /// Set only while the enable actions have run and the matching disable actions have not.
    /// </summary>
    private bool _enableActionsRan;
    /// <summary>
    /// Compared by reference, so the same array instance is never dispatched twice.
    /// </summary>
    private PedalInputHolder[] _lastDispatchedInputHolders;
    /// <summary>
    /// Last time, in Time.time seconds, that the peripheral connection state was requested.
    /// </summary>
    private float _lastPeripheralCheckTime;
    private static EventHandler<DeviceChangedEventArgs> _deviceChangedHandler;

    private void Awake()
    {
        // The lists and the followed pedal are static: a newly loaded scene starts without the old subscribers.
        _panelEnableActions.Clear();
        _panelDisableActions.Clear();
        _inputHolderChangedActions.Clear();
        _deviceArgsChangedActions.Clear();
        CurrentPedal = null;
        pedalFound = false;
    }

    private void Start()
    {
        // Sub-panels are initialized before the device subscription and FollowPedal, so they are
        // ready for the first connection event.
        _subPanelMediators.Clear();
        _subPanelMediators.Add(mediatorPedalMaps);
        _subPanelMediators.Add(mediatorPedalsCalibration);
        foreach (SubPanelMediatorBase subPanelMediator in _subPanelMediators)
        {
            subPanelMediator.Init();
        }

        // The event is static: the master of a newly loaded scene takes over the old master's subscription.
        GlobalDeviceManager.MediatorDeviceChangedEvent -= _deviceChangedHandler;
        _deviceChangedHandler = OnDeviceChanged;
        GlobalDeviceManager.MediatorDeviceChangedEvent += _deviceChangedHandler;
        FollowPedal();
    }

    private void Update()
    {
        // Drains the whole queue every frame, in arrival order, on the main thread.
        while (_queuedDeviceArgs.TryDequeue(out DevicePropertyEventArgs args))
        {
            ActionUtil.RunActionListWithArguments(_deviceArgsChangedActions, args);
        }

        // Skips polling when no pedal is connected or nobody listens for inputs.
        if (!pedalFound || _inputHolderChangedActions.Count == 0)
        {
            return;
        }

        // Analog inputs are requested every frame; the peripheral connection state is requested at
        // most once per second.
        CurrentPedal.analogService.GetAnalogInputsWithAction();
        if (Time.time - _lastPeripheralCheckTime >= 1f)
        {
            _lastPeripheralCheckTime = Time.time;
            CurrentPedal.analogService.GetPeripheralConnectionState();
        }

        PedalInputHolder[] inputHolders = CurrentPedal.LatestInputHolders;
        // A new array is dispatched even when its values equal the previous ones; a null array is
        // never dispatched.
        if (inputHolders == null || inputHolders == _lastDispatchedInputHolders)
        {
            return;
        }
        _lastDispatchedInputHolders = inputHolders;
        ActionUtil.RunActionListWithArguments(_inputHolderChangedActions, inputHolders);
    }

    public static void AddPanelEnableAction(Action action)
    {
        _panelEnableActions.Add(action);
    }

    public static void AddPanelDisableAction(Action action)
    {
        _panelDisableActions.Add(action);
    }

    public static void AddInputHolderChangedAction(Action<PedalInputHolder[]> action)
    {
        _inputHolderChangedActions.Add(action);
    }

    public static void RemoveInputHolderChangedAction(Action<PedalInputHolder[]> action)
    {
        _inputHolderChangedActions.Remove(action);
    }

    public static void AddDeviceArgsChangedAction(Action<DevicePropertyEventArgs> action)
    {
        _deviceArgsChangedActions.Add(action);
    }

    public static void RemoveDeviceArgsChangedAction(Action<DevicePropertyEventArgs> action)
    {
        _deviceArgsChangedActions.Remove(action);
    }

    /// <summary>
    /// When no pedal is found yet, FollowPedal runs the enable step as soon as one appears while
    /// the panel is still open.
    /// </summary>
    public void OnPanelEnable()
    {
        _panelOpen = true;
        if (pedalFound)
        {
            RunPanelEnableStep();
        }
    }

    public void OnPanelDisable()
    {
        // Disable actions run only after the enable actions have run, so the two always stay
        // paired.
        if (_enableActionsRan)
        {
            _enableActionsRan = false;
            ActionUtil.RunActionList(_panelDisableActions);
        }
        _panelOpen = false;
    }

    public void OnSubPanelEnable(GameObject subPanel)
    {
        foreach (SubPanelMediatorBase subPanelMediator in _subPanelMediators)
        {
            if (subPanelMediator.subPanel != null && subPanelMediator.subPanel.Equals(subPanel))
            {
                subPanelMediator.OnSubPanelEnable();
            }
        }
    }

    public void OnSubPanelDisable(GameObject subPanel)
    {
        foreach (SubPanelMediatorBase subPanelMediator in _subPanelMediators)
        {
            if (subPanelMediator.subPanel != null && subPanelMediator.subPanel.Equals(subPanel))
            {
                subPanelMediator.OnSubPanelDisable();
            }
        }
    }

    public static void Move3DModelToFixedTransform()
    {
        // Requires the singleton instance to exist in the scene.
        MediatorPedalsMaster master = Instance;
        master.pedalModel.position = master.pedalModelFixedTransform.position;
    }

    public static void SaveSettingsToCurrentPedal()
    {
        if (!pedalFound)
        {
            return;
        }

        MediatorPedalsMaster master = Instance;
        // IsSaving stays true until the dummy command queued after the save runs its callback, or
        // until the pedal disconnects.
        master.IsSaving = true;
        PedalProfileManager.SetSettingsToProfileAndSave(CurrentPedal.currentProfileGuid, CurrentPedal);
        CurrentPedal.PedalGeneralFunctionsService.SaveAllSettingsWithAction();
        CurrentPedal.analogService.AddDummyCommandToQueue(() => master.IsSaving = false);
    }

    public static void SaveSettingsToCurrentPedalWithPredicate(Func<bool> predicate)
    {
        // The coroutine runs on the singleton, and WaitUntil checks the predicate once per frame;
        // it stops if the master's GameObject is destroyed or deactivated, and the save is skipped
        // if no pedal is found at that moment.
        Instance.StartCoroutine(CO_SaveSettingsWhen(predicate));
    }

    public static bool ActivePedalsHaveOverrides()
    {
        SimSportsPedal pedal = CurrentPedal;
        // Until the overrides have loaded, this reports no overrides.
        if (pedal == null || !pedal.MechOverridesContainer.overridesLoaded)
        {
            return false;
        }
        // Also true when there are no explicit overrides but the override hardware id names a
        // class other than the pedal's own.
        return pedal.MechOverridesContainer.HasOverrides ||
               DeviceUpgradeMediator.FindActivePedalClassFromOverride() != pedal.GetDeviceIdentifier().DeviceClass;
    }

    public PedalCalibrationRangeInfo GetPedalPinRangeInfo(PedalPin pin)
    {
        return mediatorPedalsCalibration.GetPedalCalibrationRangeInfo(pin, CurrentPedal);
    }

    private static IEnumerator CO_SaveSettingsWhen(Func<bool> predicate)
    {
        yield return new WaitUntil(predicate);
        SaveSettingsToCurrentPedal();
    }

    private void RunPanelEnableStep()
    {
        if (!_enableActionsRan)
        {
            _enableActionsRan = true;
            ActionUtil.RunActionList(_panelEnableActions);
        }
        foreach (SubPanelMediatorBase subPanelMediator in _subPanelMediators)
        {
            subPanelMediator.GetSavedSettings();
        }
    }

    private void OnDeviceChanged(object sender, DeviceChangedEventArgs e)
    {
        FollowPedal();
    }

    private void FollowPedal()
    {
        SimSportsPedal pedal = GlobalDeviceManager.GetAllDevicesOfType<SimSportsPedal>()
            .FirstOrDefault(x => x.connected && x.Initialized);
        // With no pedal connected, CurrentPedal and its subscription stay as they are; on a
        // switch, the handler moves from the old pedal to the new one.
        bool pedalChanged = pedal != null && pedal != CurrentPedal;
        if (pedalChanged)
        {
            if (CurrentPedal != null)
            {
                CurrentPedal.PropertyChangedEvent -= OnPedalPropertyChanged;
            }
            CurrentPedal = pedal;
            CurrentPedal.PropertyChangedEvent += OnPedalPropertyChanged;
        }

        bool found = pedal != null;
        bool foundChanged = found != pedalFound;
        pedalFound = found;
        // Clears the flag so IsSaving does not stay true with no pedal to finish the save.
        if (!found)
        {
            IsSaving = false;
        }

        // Notifies only on a change: the first connection and a pedal switch set pedalChanged,
        // while a disconnect or a reconnect of the same pedal sets foundChanged; a null
        // CurrentPedal means no pedal has been followed yet.
        if ((!pedalChanged && !foundChanged) || CurrentPedal == null)
        {
            return;
        }
        ActionUtil.RunActionListWithArguments(_deviceArgsChangedActions,
            new DevicePropertyEventArgs(DevicePropertyEventType.ConnectionStatus, -1, pedalFound));
        // The enable step also reloads saved settings into every sub-panel, even when the enable
        // actions ran for an earlier pedal.
        if (found && _panelOpen)
        {
            RunPanelEnableStep();
        }
    }

    // Raised on the device's worker thread: Update hands the args on.
    private void OnPedalPropertyChanged(object sender, DevicePropertyEventArgs e)
    {
        _queuedDeviceArgs.Enqueue(e);
    }
}
