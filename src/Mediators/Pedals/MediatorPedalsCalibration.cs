/*
 * Runs the pedal calibration sub-panel: each pedal pin has a handler that shows its live input,
 * its deadzone sliders and its calibrate and cancel buttons, and this class links those handlers
 * to the current pedal held by MediatorPedalsMaster. Deadzone slider changes are clamped, written
 * to the pedal's analog service and saved when a drag ends with a new value. A calibration run
 * begins on a pin's button click and ends with Complete, which writes the measured min and max and
 * saves, or with Cancel. On pedals that report the calibration-in-progress feature, the device
 * must confirm the flag before the UI changes. The automatic/manual toggle switches the pedal's
 * calibration mode and hides or restores the manual calibration controls.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using QuavaVex;
using QuavaVex.Services;
using QuavaVex.Services.Analog;
using QuavaVex.SimSportsDevices.Devices.Pedals;
using Assets.Race_Hub_Scripts.SimSportsDevices.DataObjects;
using Handlers.Pedals;
using Race_Hub_Scripts.SimSportsDevices.DataObjects.Pedals;
using Race_Hub_Scripts.SimSportsDevices.XML;
using UnityEngine;
using UnityEngine.Localization;

namespace Mediators.Pedals
{
    /// <summary>
    /// Handler list order matters: several methods use a handler's list index as the pedal's
    /// AnalogPins index and as the input holder index, so entry i must belong to pin i.
    /// </summary>
    [Serializable]
    public class MediatorPedalsCalibration : SubPanelMediatorBase
    {
        /// <summary>
        /// Per-pin UI handlers; a null value is skipped during init and in SetAllDeadzonesInUI but
        /// not in the other loops, so those expect every entry to be set.
        /// </summary>
        [SerializeField] private List<SerializableKeyValuePair<PedalPin, PedalCalibrationDataHandler>> listCalibrationHandlers;
        /// <summary>
        /// Per-variant range tables; GetPedalCalibrationRangeInfo uses the first entry whose key
        /// matches the pedal's mechanical variant and whose PedalPosition matches the pin's.
        /// </summary>
        [SerializeField] private List<SerializableKeyValuePair<PedalBrakeVariant, CalibrationValuesContainer>> BrakeVariantCalibrationValuesPairs;
        [SerializeField] private List<SerializableKeyValuePair<PedalThrottleVariant, CalibrationValuesContainer>> ThrottleVariantCalibrationValuesPairs;
        [SerializeField] private List<SerializableKeyValuePair<PedalClutchVariant, CalibrationValuesContainer>> ClutchVariantCalibrationValuesPairs;
        /// <summary>
        /// Suffix appended to each deadzone number shown on a slider, e.g. 12 plus this string.
        /// </summary>
        [SerializeField] private string calibrationBarValueEndString;
        [SerializeField] private LocalizedString stringCalibration;
        [SerializeField] private LocalizedString stringComplete;
        [SerializeField] private LocalizedString stringCancel;
        [SerializeField] private ToggleButtonHandler toggleCalibrationMode;
        [SerializeField] private List<CanvasGroup> calibrationCanvasGroups;
        /// <summary>
        /// Canvas groups of the calibrate buttons, faded to 0.2 alpha and made non-interactive
        /// while automatic mode is on.
        /// </summary>
        [SerializeField] private List<CanvasGroup> calibrationButtonCanvasGroups;
        /// <summary>
        /// Only meaningful while _isCalibrating is true; set in SetCalibrationModeInUi and left
        /// stale after a run ends.
        /// </summary>
        private PedalPin _pedalBeingCalibrated;
        /// <summary>
        /// A holder left at its defaults, fed to every pin other than the one being calibrated so
        /// their bars stay at rest.
        /// </summary>
        private readonly PedalInputHolder _pedalInputHolderZero = new PedalInputHolder();
        /// <summary>
        /// Set true on entering calibration and false in UnSetCalibrationModeInUi; the coroutines
        /// read it to decide whether a click starts or completes a run.
        /// </summary>
        private bool _isCalibrating;
        
        /// <summary>
        /// Snapshot of each pin's calibration and deadzone taken when the UI is reset and after each deadzone
        /// save, used to tell whether a finished slider drag changed anything worth saving.
        /// </summary>
        private Dictionary<PedalPin, ReadOnlyAnalogPin> _analogPinsDict = new Dictionary<PedalPin, ReadOnlyAnalogPin>();

        /// <summary>
        /// Handler wiring is done once here, while the input and device-args subscriptions are
        /// added and removed with the panel's enable and disable.
        /// </summary>
        public override void Init()
        {
            InitAndSubscribeToCalibrationDataHandlers();
            MediatorPedalsMaster.AddPanelEnableAction(OnPanelEnable);
            MediatorPedalsMaster.AddPanelDisableAction(OnPanelDisable);
        }

        /// <summary>
        /// For each non-null handler, binds it to its pin and routes its deadzone, drag-end,
        /// calibrate and cancel events back to this class.
        /// </summary>
        private void InitAndSubscribeToCalibrationDataHandlers()
        {
            foreach (SerializableKeyValuePair<PedalPin, PedalCalibrationDataHandler> serializableKeyValuePair in listCalibrationHandlers)
            {
                PedalCalibrationDataHandler calibrationDataHandler = serializableKeyValuePair.Val;
                if (calibrationDataHandler == null)
                {
                    continue;
                }
                
                PedalPin pin = serializableKeyValuePair.Key;
                calibrationDataHandler.Init(pin);
                calibrationDataHandler.AddOnDeadzoneChangedAction(SetDeadzoneDataInBackend);
                calibrationDataHandler.AddOnDeadzoneDragEndAction(OnDeadzoneSliderDragEnd);
                calibrationDataHandler.AddCalibrationButtonOnClickAction(OnCalibrationButtonClick);
                calibrationDataHandler.AddCancelButtonOnClickAction(OnCancelCalibrationButtonClick);
            }
            // The toggle callback receives true for automatic mode and false for manual.
            toggleCalibrationMode.AddToToggleButtonDelegate(OnToggleCalibrationMode);
        }

        /// <summary>
        /// Subscribes to live input and device property changes; OnPanelDisable removes the same
        /// two actions so repeated enables don't stack handlers.
        /// </summary>
        public void OnPanelEnable()
        {
            MediatorPedalsMaster.AddInputHolderChangedAction(OnNewPedalInputEvent);
            MediatorPedalsMaster.AddDeviceArgsChangedAction(OnNewDeviceArgsEvent);
            // Applies the toggle's current state so the calibrate buttons and deadzone sliders
            // match the mode shown.
            UpdateCalibrationInteractable(toggleCalibrationMode.GetButtonState());
        }

        /// <summary>
        /// Runs a full UI reset from the current pedal, but only when a pedal has been found.
        /// </summary>
        public override void GetSavedSettings()
        {
            // The brake subtitle is set before the pedal check, so it changes even with no pedal;
            // First throws if no Brake entry exists.
            listCalibrationHandlers.First(x => x.Key == PedalPin.Brake).Val.SetMaxCalibrationSubTitleText(true);

            if (!MediatorPedalsMaster.pedalFound)
            {
                return;
            }

            ResetUiState();
        }

        /// <summary>
        /// Stops live input and device updates from reaching the handlers while the panel is
        /// hidden.
        /// </summary>
        public void OnPanelDisable()
        {
            MediatorPedalsMaster.RemoveInputHolderChangedAction(OnNewPedalInputEvent);
            MediatorPedalsMaster.RemoveDeviceArgsChangedAction(OnNewDeviceArgsEvent);
        }
        
        
        // SUB PANEL STUFF BEGIN
        
        public override void OnSubPanelEnable()
        {
            MediatorPedalsMaster.Move3DModelToFixedTransform();
        }

        /// <summary>
        /// Without a pedal there is no CurrentPedal to read, so nothing is reset.
        /// </summary>
        public override void OnSubPanelDisable()
        {
            if (!MediatorPedalsMaster.pedalFound)
            {
                return;
            }
            
           // A lighter reset than ResetUiState: it doesn't cancel a running calibration or refresh
           // the mode toggle.
           ResetOnDisable();
        }

        /// <summary>
        /// Order: deadzones are painted from saved values first, then any calibration is cancelled,
        /// the clutch bar is set, the snapshot is retaken and the toggle is synced with the pedal's
        /// mode.
        /// </summary>
        private void ResetUiState()
        {
            SetAllDeadzonesInUI();
            // The pin passed is not used by the un-set path, so this cancels whatever calibration
            // is running; on in-progress pedals it goes through the device coroutine.
            OnCancelCalibrationButtonClick(PedalPin.Throttle);
            SetUiClutchState(MediatorPedalsMaster.CurrentPedal.ClutchConnected);
            // Refreshes the snapshot so later drag ends compare against the pedal's current saved
            // deadzones.
            CopyCurrentPedalAnalogPins();
            SetToggleCalibrationModeState();
        }

        private void ResetOnDisable()
        {
            SetAllDeadzonesInUI();
            SetUiClutchState(MediatorPedalsMaster.CurrentPedal.ClutchConnected);
            CopyCurrentPedalAnalogPins();
        }

        /// <summary>
        /// Takes a fresh snapshot of every PedalPin value, using each enum value as an index, so
        /// AnalogPins must hold an entry for every pin.
        /// </summary>
        private void CopyCurrentPedalAnalogPins()
        {
            var pins = MediatorPedalsMaster.CurrentPedal.analogSettings.AnalogPins;
            foreach (var pin in Enum.GetValues(typeof(PedalPin)))
            {
                // Each entry is replaced, not merged, so the dictionary always reflects the latest
                // call.
                _analogPinsDict[(PedalPin)pin] = pins[(int)pin].GetCalibrationsAndDeadzone();
            }
        }

        /// <summary>
        /// Shows or hides the clutch calibration bar; First throws if the list has no Clutch entry.
        /// </summary>
        private void SetUiClutchState(bool state)
        {
            listCalibrationHandlers.First(x => x.Key == PedalPin.Clutch).Val.SetCalibrationBarGameObjectActive(state);
        }

        /// <summary>
        /// Called when a deadzone slider is released: it applies the value, then saves the pedal
        /// only if it differs from the snapshot.
        /// </summary>
        private void OnDeadzoneSliderDragEnd(PedalCalibration type, PedalPin pedalPin, ushort value)
        {
            // Applies the value first, clamping it and updating the pedal and text, even when it
            // turns out not to need saving.
            SetDeadzoneDataInBackend(type, pedalPin, value);

            int savedDeadzone;
            // Picks the snapshot value that matches the dragged slider; the inner slider compares
            // against DeadzoneMinPercent and the outer one against DeadzoneMaxPercent.
            switch (type)
            {
                case PedalCalibration.InnerDeadzone:
                    savedDeadzone = _analogPinsDict[pedalPin].DeadzoneMinPercent;
                    break;
                case PedalCalibration.OuterDeadzone:
                    savedDeadzone = _analogPinsDict[pedalPin].DeadzoneMaxPercent;
                    break;
                // Calibration types never come from deadzone sliders, so they end here without a
                // save.
                case PedalCalibration.MinCalibration:
                case PedalCalibration.MaxCalibration:
                    return;
                default:
                    throw new ArgumentOutOfRangeException(nameof(type), type, null);
            }
            
            // The comparison uses the value as received from the slider, e.g. a drag that ends at
            // 10 when the snapshot holds 10 saves nothing.
            if (value == savedDeadzone)
            {
                return;
            }

            // After a save the snapshot is retaken so the next drag compares against the newly
            // saved value.
            MediatorPedalsMaster.SaveSettingsToCurrentPedal();
            CopyCurrentPedalAnalogPins();
        }

        /// <summary>
        /// Used both for live slider changes and at drag end: it clamps the value, writes it to the
        /// pedal only when it differs, and refreshes the slider text.
        /// </summary>
        public void SetDeadzoneDataInBackend(PedalCalibration type, PedalPin pedalPin, ushort value)
        {
            var pedal = MediatorPedalsMaster.CurrentPedal;
            if (pedal == null)
            {
                return;
            }

            // Only deadzone types are handled; min and max calibration values are written by
            // HandleCompletedCalibration.
            if (type is not
                (PedalCalibration.InnerDeadzone or
                PedalCalibration.OuterDeadzone))
            {
                return;
            }
            
            // Values above 45 are clamped to 45, e.g. a slider at 60 becomes 45, and the slider
            // itself is moved back to 45 so UI and pedal agree.
            var deadzoneTooHigh = CheckIfDeadzoneValueTooHigh(value);
            
            if (deadzoneTooHigh)
            {
                value = 45;
            }

            if (deadzoneTooHigh)
            {
                SetDeadzoneValueInUi(pedalPin, value, type);
            }
            
            // Skips the analog service call when the pedal already holds the value, so repeated
            // identical slider events send nothing.
            switch (type)
            {
                case PedalCalibration.InnerDeadzone:
                    if (pedal.analogSettings.AnalogPins[(int)pedalPin].DeadzoneMinPercent != value)
                    {
                        pedal.analogService.SetDeadzoneMin((int)pedalPin, value);
                    }

                    break;
                case PedalCalibration.OuterDeadzone:
                    if (pedal.analogSettings.AnalogPins[(int)pedalPin].DeadzoneMaxPercent != value)
                    {
                        pedal.analogService.SetDeadzoneMax((int)pedalPin, value);
                    }

                    break;
            }

            // Indexes the handler list by the pin's numeric value, which relies on the list order
            // matching the enum.
            var handler = listCalibrationHandlers[(int)pedalPin].Val;
            SetDeadzoneTextOnPedalCalibrationDataHandler(handler, value, type);
        }

        /// <summary>
        /// 45 is the highest deadzone accepted; 45 itself passes unchanged.
        /// </summary>
        private bool CheckIfDeadzoneValueTooHigh(ushort value)
        {
            return value > 45;
        }

        /// <summary>
        /// Input holder i goes to handler i; if the device sends more holders than there are
        /// handlers, the extra ones are dropped.
        /// </summary>
        private void OnNewPedalInputEvent(PedalInputHolder[] inputHolders)
        {
            for (int i = 0; i < inputHolders.Length; i++)
            {
                PedalInputHolder inputHolder = inputHolders[i];
                if (listCalibrationHandlers.Count <= i)
                {
                    return;
                }
                PedalCalibrationDataHandler handler = listCalibrationHandlers[i].Val;
                // While one pin is calibrated, the others keep getting the zero holder.
                handler.SetInputData(_isCalibrating && listCalibrationHandlers[i].Key != _pedalBeingCalibrated ? _pedalInputHolderZero : inputHolder);
                // The warning check gets the index rather than the pin, so it also relies on the
                // list order.
                handler.CheckPedalMapWarning(i);
            }
        }
        
        /// <summary>
        /// A connection status change rebuilds the whole UI; a clutch connection change only shows
        /// or hides the clutch bar; all other properties are ignored.
        /// </summary>
        private void OnNewDeviceArgsEvent(DevicePropertyEventArgs args)
        {
            switch (args.property)
            {
                case DevicePropertyEventType.ConnectionStatus:
                    ResetUiState();
                    break;
                case DevicePropertyEventType.ClutchConnection:
                    // The event value is expected to be a boxed bool for this property; anything
                    // else throws here.
                    SetUiClutchState((bool)args.value);
                    break;
            }
        }

        /// <summary>
        /// Moves one slider on the handler found by pin key, not by index; First throws if the pin
        /// has no entry.
        /// </summary>
        private void SetDeadzoneValueInUi(PedalPin pedalPin, ushort value, PedalCalibration type)
        {
            PedalCalibrationDataHandler calibrationDataHandler =
                listCalibrationHandlers.First(x => x.Key == pedalPin)
                    .Val;

            calibrationDataHandler.SetDeadzoneInUI(type, value);
        }

        /// <summary>
        /// paints the deadzone sliders according to the values saved in current pedal analogSettings
        /// </summary>
        public void SetAllDeadzonesInUI()
        {
            // Uses index i both for the handler and for AnalogPins, so handlers must be listed in
            // pin order.
            for (int i = 0; i < listCalibrationHandlers.Count; i++)
            {
                PedalCalibrationDataHandler calibrationDataHandler = listCalibrationHandlers[i].Val;
                if (calibrationDataHandler == null)
                {
                    continue;
                }
                
                var analogPin = MediatorPedalsMaster.CurrentPedal.analogSettings.AnalogPins[i];
                // In automatic mode the slider positions are left alone, since they are zeroed and
                // hidden there, but the text still shows the saved values.
                if (!toggleCalibrationMode.GetButtonState())
                {
                    calibrationDataHandler.SetDeadzoneInUI(PedalCalibration.InnerDeadzone, (ushort)analogPin.DeadzoneMinPercent);
                    calibrationDataHandler.SetDeadzoneInUI(PedalCalibration.OuterDeadzone, (ushort)analogPin.DeadzoneMaxPercent);
                }
                SetDeadzoneTextOnPedalCalibrationDataHandler(calibrationDataHandler, analogPin.DeadzoneMinPercent, PedalCalibration.InnerDeadzone);
                SetDeadzoneTextOnPedalCalibrationDataHandler(calibrationDataHandler, analogPin.DeadzoneMaxPercent, PedalCalibration.OuterDeadzone);
            }
        }

        /// <summary>
        /// The flag passed tells the handler which slider's text to set: true for the outer one,
        /// false for the inner one.
        /// </summary>
        private void SetDeadzoneTextOnPedalCalibrationDataHandler(PedalCalibrationDataHandler pedalCalibrationDataHandler,
            int deadzone, PedalCalibration type)
        {
            pedalCalibrationDataHandler.SetDeadzoneSliderText(deadzone + calibrationBarValueEndString, type == PedalCalibration.OuterDeadzone);
        }

        /// <summary>
        /// Starts a run when none is active and completes it when one is; pedals with the
        /// in-progress feature make the same choice after the device confirms.
        /// </summary>
        private void OnCalibrationButtonClick(PedalPin pin)
        {
            // The coroutine runs on an external runner, so it keeps going even if this panel is
            // disabled meanwhile.
            if (MediatorPedalsMaster.CurrentPedal.SupportedFeatures[PedalFeatureType.CalibrationInProgressState])
            {
                CoroutineHandler.StartCoroutineExternal(CO_SetCalibrationMode(pin));
                return;
            }
            
            
            if (!_isCalibrating)
            {
                SetCalibrationModeInUi(pin);
            }
            else
            {
                HandleCompletedCalibration(pin);
            }
        }

        /// <summary>
        /// Asks the pedal to flip its calibration-in-progress flag, waits for the device to process
        /// the request, and then enters or completes calibration only if the pedal reports the
        /// expected flag.
        /// </summary>
        private IEnumerator CO_SetCalibrationMode(PedalPin pin)
        {
            var pedal = MediatorPedalsMaster.CurrentPedal;
            var calibrationInProgressSet = false;
            // The requested flag is the opposite of the current UI state: starting a run asks for
            // true, completing one asks for false.
            pedal.analogService.SetPedalCalibrationInProgressWithAction(!_isCalibrating);

            // The queued callback sets a local flag once it runs; the loop below polls it once per
            // frame, so the UI stays unchanged until then.
            pedal.analogService.AddDummyCommandToQueue(() => calibrationInProgressSet = true);
            while (!calibrationInProgressSet)
            {
                yield return new WaitForEndOfFrame();
            }

            // If the pedal's flag does not match the request, an error is reported and the UI
            // stays in its current mode.
            if (pedal.CalibrationInProgress != !_isCalibrating)
            {
                ErrorInformer.AddErrorMessage("Failed to set pedals calibration in progress");
                yield break;
            }

            if (!_isCalibrating)
            {
                SetCalibrationModeInUi(pin);
            }
            else
            {
                HandleCompletedCalibration(pin);
            }
        }

        /// <summary>
        /// Puts one pin into calibration mode: this pin shows its range, input slider and
        /// Complete/Cancel buttons, and every other pin is dimmed to a zero input.
        /// </summary>
        private void SetCalibrationModeInUi(PedalPin pin)
        {
            _isCalibrating = true;
            _pedalBeingCalibrated = pin;
            var pedal = MediatorPedalsMaster.CurrentPedal;

            // The mode toggle is hidden for the whole run so the mode can't change
            // mid-calibration; HandleCompletedCalibration and UnSetCalibrationModeInUi show it
            // again.
            toggleCalibrationMode.gameObject.SetActive(false);

            foreach (SerializableKeyValuePair<PedalPin, PedalCalibrationDataHandler> serializableKeyValuePair in listCalibrationHandlers)
            {
                PedalCalibrationDataHandler calibrationDataHandler = serializableKeyValuePair.Val;
                // Range info comes from the variant tables, or defaults when no entry matches.
                if (serializableKeyValuePair.Key == pin)
                {
                    calibrationDataHandler.EnterCalibrationMode(GetPedalCalibrationRangeInfo(pin, pedal), pedal.SupportedFeatures[PedalFeatureType.AnalogValuesExtended]);
                    calibrationDataHandler.SetCanvasGroupState(false);
                    calibrationDataHandler.SetButtonActive(true, true);
                    // The Complete button starts out non-interactable.
                    calibrationDataHandler.SetButtonInteractable(false, false);
                    calibrationDataHandler.SetButtonText(stringComplete.GetLocalizedString(), false);
                    calibrationDataHandler.SetButtonText(stringCancel.GetLocalizedString(), true);
                    calibrationDataHandler.SetDeadzoneSliderActive(false, false);
                    calibrationDataHandler.SetDeadzoneSliderActive(false, true);
                    calibrationDataHandler.SetCalibrationInputSliderActive(true);
                    calibrationDataHandler.SetInputTextActive(false);
                    calibrationDataHandler.SetCalibrationInputSliderTextActive(true);
                }
                else
                {
                    // Other pins get the zero holder right away, so their bars reset before the
                    // next input event arrives.
                    calibrationDataHandler.SetCanvasGroupState(true);
                    calibrationDataHandler.SetButtonText(stringCalibration.GetLocalizedString(), false);
                    calibrationDataHandler.SetInputData(_pedalInputHolderZero);
                }
            }
        }

        /// <summary>
        /// Reads the measured min and max from the handler, writes them to the pedal, saves and
        /// resets the UI as a cancel does; on pedals with the in-progress feature the device
        /// confirmation comes first.
        /// </summary>
        private void HandleCompletedCalibration(PedalPin pin)
        {
            // The toggle is shown again before the null check, so it reappears even if there is no
            // pedal.
            toggleCalibrationMode.gameObject.SetActive(true);

            var pedal = MediatorPedalsMaster.CurrentPedal;
            if (pedal == null)
            {
                return;
            }
            
            PedalCalibrationDataHandler calibrationDataHandler = listCalibrationHandlers.First(x => x.Key == pin).Val;
            // The stored min is the measured firmware min plus the pedal's padding for this pin,
            // e.g. 1200 measured plus 50 padding is stored as 1250; the sum is cast to ushort, so
            // it must stay in 0 to 65535.
            var calibrationMin = (ushort)(calibrationDataHandler.GetFirmwareData(PedalCalibration.MinCalibration) + pedal.GetCalibrationPadding(pin));
            var calibrationMax = calibrationDataHandler.GetFirmwareData(PedalCalibration.MaxCalibration);
            
            pedal.analogService.SetCalibrationMin((int)pin, calibrationMin);
            pedal.analogService.SetCalibrationMax((int)pin, calibrationMax);
            // Sets the max calibration subtitle to its non-default state for this pin;
            // GetSavedSettings restores the brake one with true.
            calibrationDataHandler.SetMaxCalibrationSubTitleText(false);

            // Saves before the UI un-sets, so the new calibration is kept even though the rest of
            // the run is unwound like a cancel.
            MediatorPedalsMaster.SaveSettingsToCurrentPedal();
            UnSetCalibrationModeInUi(pin);
        }

        /// <summary>
        /// Cancel discards the measured values; on in-progress pedals the device flag is cleared
        /// first.
        /// </summary>
        private void OnCancelCalibrationButtonClick(PedalPin pin)
        {
            // Also reached from ResetUiState, so a connection change or settings reload on such a
            // pedal also sends the flag-off request.
            if (MediatorPedalsMaster.CurrentPedal.SupportedFeatures[PedalFeatureType.CalibrationInProgressState])
            {
                CoroutineHandler.StartCoroutineExternal(CO_UnSetCalibrationMode(pin));
                return;
            }

            UnSetCalibrationModeInUi(pin);
        }

        /// <summary>
        /// Requests the in-progress flag off, waits for the queued callback, and leaves the UI in
        /// calibration mode with an error if the pedal still reports it in progress.
        /// </summary>
        private IEnumerator CO_UnSetCalibrationMode(PedalPin pin)
        {
            var pedal = MediatorPedalsMaster.CurrentPedal;
            var calibrationInProgressSet = false;
            pedal.analogService.SetPedalCalibrationInProgressWithAction(false);

            pedal.analogService.AddDummyCommandToQueue(() =>
            {
                calibrationInProgressSet = true;
            });
            while (!calibrationInProgressSet)
            {
                yield return new WaitForEndOfFrame();
            }

            if (pedal.CalibrationInProgress)
            {
                ErrorInformer.AddErrorMessage("Failed to set pedals calibration in progress");
                yield break;
            }

            UnSetCalibrationModeInUi(pin);
        }

        /// <summary>
        /// Restores every handler to normal view no matter which pin was calibrated; the pin
        /// argument is not used.
        /// </summary>
        private void UnSetCalibrationModeInUi(PedalPin pin)
        {
            _isCalibrating = false;
            toggleCalibrationMode.gameObject.SetActive(true);

            foreach (SerializableKeyValuePair<PedalPin, PedalCalibrationDataHandler> serializableKeyValuePair in listCalibrationHandlers)
            {
                PedalCalibrationDataHandler calibrationDataHandler = serializableKeyValuePair.Val;

                // Every handler is reset, including ones that never entered calibration, so this
                // is also safe as a general reset.
                calibrationDataHandler.StopCalibrationMode();
                calibrationDataHandler.SetCanvasGroupState(false);
                calibrationDataHandler.SetButtonInteractable(true, false);
                calibrationDataHandler.SetButtonText(stringCalibration.GetLocalizedString(), false);
                calibrationDataHandler.SetButtonText(stringCancel.GetLocalizedString(), true);
                calibrationDataHandler.SetButtonActive(false, true);
                calibrationDataHandler.SetCalibrationInputSliderActive(false);
                calibrationDataHandler.SetInputTextActive(true);
                calibrationDataHandler.SetCalibrationInputSliderTextActive(false);
                calibrationDataHandler.SetTitleMessageActive(false);
                // Deadzone sliders return only in manual mode; in automatic mode they stay hidden,
                // as UpdateCalibrationInteractable leaves them.
                if (!toggleCalibrationMode.GetButtonState())
                {
                    calibrationDataHandler.SetDeadzoneSliderActive(true, false);
                    calibrationDataHandler.SetDeadzoneSliderActive(true, true);
                }
            }
        }

        /// <summary>
        /// Finds the range for the pin from the table for its variant, matching both the pedal's
        /// mechanical variant and the pin's PedalPosition.
        /// </summary>
        public PedalCalibrationRangeInfo GetPedalCalibrationRangeInfo(PedalPin pin, SimSportsPedal pedal)
        {
            var result = new PedalCalibrationRangeInfo();
            CalibrationValuesContainer calibrationValuesContainer = null;
            var analogPin = pedal.analogSettings.AnalogPins[(int)pin];
            // A pin other than Clutch, Throttle or Brake matches no case and falls through to the
            // default range.
            switch (pin)
            {
                case PedalPin.Clutch:
                    // FirstOrDefault with ?.Val leaves the container null when no entry matches.
                    calibrationValuesContainer =
                        ClutchVariantCalibrationValuesPairs.FirstOrDefault(x =>
                            x.Key == pedal.ActualMechLayout.ClutchVariant && x.Val.PedalPosition ==
                            analogPin.PedalPosition)?.Val;

                    if (calibrationValuesContainer != null)
                    {
                        result.CalibrationRangeMax = calibrationValuesContainer.CalibrationRangeMax;
                        result.CalibrationRangeMin = calibrationValuesContainer.CalibrationRangeMin;
                    }
                    break;
                case PedalPin.Throttle:
                    calibrationValuesContainer =
                        ThrottleVariantCalibrationValuesPairs.FirstOrDefault(x =>
                            x.Key == pedal.ActualMechLayout.ThrottleVariant && x.Val.PedalPosition ==
                            analogPin.PedalPosition)?.Val;
                    
                    if (calibrationValuesContainer != null)
                    {
                        result.CalibrationRangeMax = calibrationValuesContainer.CalibrationRangeMax;
                        result.CalibrationRangeMin = calibrationValuesContainer.CalibrationRangeMin;
                    }
                    break;
                case PedalPin.Brake:
                    calibrationValuesContainer =
                        BrakeVariantCalibrationValuesPairs.FirstOrDefault(x =>
                            x.Key == pedal.ActualMechLayout.BrakeVariant && x.Val.PedalPosition ==
                            analogPin.PedalPosition)?.Val;

                    if (calibrationValuesContainer != null)
                    {
                        result.CalibrationRangeMax = calibrationValuesContainer.CalibrationRangeMax;
                        result.CalibrationRangeMin = calibrationValuesContainer.CalibrationRangeMin;
                    }
                    break;
            }
            
            // With no match an error is logged and the defaults are returned, so calibration can
            // still proceed.
            if (calibrationValuesContainer == null)
            {
                ErrorInformer.AddErrorMessage($"Pedal variant {pin} not found in cal data. Using default data. {pedal.ActualMechLayout}");
                return DefaultPedalRangeInfo();
            }

            // CalibrationRangeNeeded is set only on the matched path; the default path sets its
            // own value of 10.
            result.CalibrationRangeNeeded = calibrationValuesContainer.CalibrationRangeNeeded;

            return result;
        }

        /// <summary>
        /// Defaults: a 0 to 100 range with 10 needed.
        /// </summary>
        private PedalCalibrationRangeInfo DefaultPedalRangeInfo()
        {
            return new PedalCalibrationRangeInfo()
            {
                CalibrationRangeMax = 100.0f,
                CalibrationRangeMin = 0.0f,
                CalibrationRangeNeeded = 10.0f
            };
        }

        /// <summary>
        /// Sends the new mode to the pedal and saves it at once, then updates which controls can be
        /// used.
        /// </summary>
        private void OnToggleCalibrationMode(bool state)
        {
            var pedal = MediatorPedalsMaster.CurrentPedal;
            //If state true == automatic true == PedalCalibrationModeType.Automatic
            PedalCalibrationModeType newMode = state
                ? PedalCalibrationModeType.Automatic
                : PedalCalibrationModeType.Manual;

            // Unlike the in-progress flag, this mode change is not awaited before saving.
            pedal.analogService.SetPedalCalibrationModeWithAction(newMode);
            MediatorPedalsMaster.SaveSettingsToCurrentPedal();
            UpdateCalibrationInteractable(state);
        }

        /// <summary>
        /// Shows the toggle only on pedals that support automatic calibration and, there, sets it
        /// from the pedal's stored mode.
        /// </summary>
        private void SetToggleCalibrationModeState()
        {
            var pedal = MediatorPedalsMaster.CurrentPedal;
            var calibrationModeAutomaticSupported = pedal.SupportedFeatures[PedalFeatureType.CalibrationModeAutomatic];

            toggleCalibrationMode.SetVisibility(calibrationModeAutomaticSupported);

            if (calibrationModeAutomaticSupported)
            {
                // On pedals without the feature the toggle keeps its previous state, which still
                // drives the interactable update below.
                toggleCalibrationMode.SetButtonState(
                    pedal.CalibrationMode == PedalCalibrationModeType.Automatic, true);
            }

            // Re-applies the controls for whichever state the toggle now holds.
            UpdateCalibrationInteractable(toggleCalibrationMode.GetButtonState());
        }

        /// <summary>
        /// True means automatic: calibrate buttons fade to 0.2 and stop taking clicks, and deadzone
        /// sliders are zeroed and hidden; false restores full opacity and the saved deadzones.
        /// </summary>
        private void UpdateCalibrationInteractable(bool toggleState)
        {
            var pedalNumber = 0;
            foreach (CanvasGroup canvasGroup in calibrationButtonCanvasGroups)
            {
                if (!toggleState)
                {
                    canvasGroup.alpha = 1;
                }
                else
                {
                    canvasGroup.alpha = 0.2f;
                }
                canvasGroup.interactable = !toggleState;
                canvasGroup.blocksRaycasts = !toggleState;
            }

            // pedalNumber follows the handler list position, so handler i reads AnalogPins[i].
            foreach (var serializableKeyValuePair in listCalibrationHandlers)
            {
                if (!toggleState)
                {
                    // In manual mode the sliders are repainted from the pedal's saved percentages,
                    // not from their last UI values.
                    var analogPin = MediatorPedalsMaster.CurrentPedal.analogSettings.AnalogPins[pedalNumber];
                    serializableKeyValuePair.Val.SetDeadzoneInUI(PedalCalibration.InnerDeadzone, (ushort)analogPin.DeadzoneMinPercent);
                    serializableKeyValuePair.Val.SetDeadzoneInUI(PedalCalibration.OuterDeadzone, (ushort)analogPin.DeadzoneMaxPercent);
                    serializableKeyValuePair.Val.SetDeadzoneSliderActive(true, false);
                    serializableKeyValuePair.Val.SetDeadzoneSliderActive(true, true);
                }
                else
                {
                    // Zeroing here only moves the sliders; it does not call the analog service, so
                    // the pedal's saved deadzones stay unchanged.
                    serializableKeyValuePair.Val.SetDeadzoneInUI(PedalCalibration.InnerDeadzone, 0);
                    serializableKeyValuePair.Val.SetDeadzoneInUI(PedalCalibration.OuterDeadzone, 0);
                    serializableKeyValuePair.Val.SetDeadzoneSliderActive(false, false);
                    serializableKeyValuePair.Val.SetDeadzoneSliderActive(false, true);
                }
                pedalNumber++;
            }
        }
    }
}
