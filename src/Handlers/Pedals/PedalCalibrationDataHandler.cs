using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using QuavaVex.SimSportsDevices;
using QuavaVex.SimSportsDevices.DataObjects;
using QuavaVex.SimSportsDevices.Devices.Pedals;
using QuavaVex.Services.Analog;
using Assets.Race_Hub_Scripts.SimSportsDevices.DataObjects;
using Assets.Race_Hub_Scripts.Utils;
using JetBrains.Annotations;
using Mediators.Pedals;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using PedalCalibrationHandlerDictionary =
    System.Collections.Generic.Dictionary<Mediators.Pedals.PedalCalibration, UnityEngine.GameObject>;

namespace Handlers.Pedals
{
    /// <summary>
    /// Bridges a pedal pin's calibration bar UI and its pedal settings. Values in
    /// _normalizedCalibrationDict are kept in the 0..1 range and are only turned into firmware or
    /// percentage units when read out. Init must run before any input or slider event reaches it.
    /// </summary>
    [Serializable]
    public class PedalCalibrationDataHandler
    {
        
      #region SerializedFields

      [SerializeField] CalibrationBarHandler calibrationBarHandler;
      
      #endregion
      
      #region PrivateFields

      private bool initialized;
      
      private PedalPin pedalPin;

      #endregion

      #region PrivateTemporarilySetProperties

      private float _calibrationRangeMin;
      private float _calibrationRangeMax;
      private float _calibrationRangeNeeded;
      private bool _isCalibrating;
      private bool _extendedAnalogValues;
      private int _inputThousandsPercentage;
      private float _inputTempPercentage;
      private string _inputString;

      #endregion

      #region MonoBehaviourMethods

      #endregion

      #region PublicMethods

      public void Init(PedalPin pin)
            {
                pedalPin = pin;
                
                // Fills every PedalCalibration key before any read, so lookups such as SensorMax
                // or OuterDeadzone never throw KeyNotFoundException on the first input frame.
                DictionaryUtil.PopulateMissingEnumEntriesWithDefault(_normalizedCalibrationDict);
                initialized = true;

                // Primary always uses area 0, the bar's own area. The two deadzone areas take
                // whatever indices AddArea hands back, so this order fixes which area is drawn
                // over which.
                dictInputAreaIndex[PedalInputArea.Primary] = 0;
                dictInputAreaIndex[PedalInputArea.DeadzoneLow] = calibrationBarHandler.AddArea(ColorStyleNames.PRIMARYBACKGROUND);
                dictInputAreaIndex[PedalInputArea.DeadzoneHigh] = calibrationBarHandler.AddArea(ColorStyleNames.PRIMARYBACKGROUND);

                foreach (var kvp in dictInputAreaIndex)
                {
                    //Set each area to 0
                    calibrationBarHandler.SetArea(kvp.Value, 0, 0);
                }
                // Subscribes last, so no slider callback can run before the areas and the
                // dictionary exist.
                SubscribeToCalibrationBarHandlerEvents();
            }

            #region InitMethods
            
            //Subscribes to events in the calibration bar handler to receive inputs from the UI
            private void SubscribeToCalibrationBarHandlerEvents()
            {
                calibrationBarHandler.AddCalibrationBarChangedAction(OnDeadzoneLowSliderChanged);
                calibrationBarHandler.AddCalibrationBarTopChangedAction(OnDeadzoneHighSliderChanged);
                
                calibrationBarHandler.AddCalibrationBarOnDragEndAction(OnDeadzoneLowSliderDragEnd);
                calibrationBarHandler.AddCalibrationBarTopOnDragEndAction(OnDeadzoneHighSliderDragEnd);
                
                
                calibrationBarHandler.AddButtonCalibrationClickedAction(OnCalibrationButtonOnClick);
                
                calibrationBarHandler.AddButtonCancelClickedAction(OnCancelButtonOnClick);
            }
            
            //Notifies MediatorPedalsCalibration about input from the deadzone low slider
            private void OnDeadzoneLowSliderChanged(float value)
            {
                // Stores the value before notifying, because GetFirmwareDeadzoneData reads it back
                // from the dictionary.
                _normalizedCalibrationDict[PedalCalibration.InnerDeadzone] = value;
                
                ActionUtil.RunActionListWithArguments
                    (_deadzoneSliderChangedActionList, 
                        PedalCalibration.InnerDeadzone, 
                        pedalPin,
                        GetFirmwareDeadzoneData(PedalCalibration.InnerDeadzone));
            }

            //Notifies MediatorPedalsCalibration about input from the deadzone high slider
            private void OnDeadzoneHighSliderChanged(float value)
            {
                _normalizedCalibrationDict[PedalCalibration.OuterDeadzone] = value;

                ActionUtil.RunActionListWithArguments
                    (_deadzoneSliderChangedActionList, 
                        PedalCalibration.OuterDeadzone, 
                        pedalPin, 
                        GetFirmwareDeadzoneData(PedalCalibration.OuterDeadzone));
            }

            //Notifies MediatorPedalsCalibration about input from the deadzone low sliders drag end event
            private void OnDeadzoneLowSliderDragEnd(float value)
            {
                _normalizedCalibrationDict[PedalCalibration.InnerDeadzone] = value;
                
                ActionUtil.RunActionListWithArguments
                (_deadzoneSliderDragEndActionList, 
                    PedalCalibration.InnerDeadzone, 
                    pedalPin, 
                    GetFirmwareDeadzoneData(PedalCalibration.InnerDeadzone));
            }

            //Notifies MediatorPedalsCalibration about input from the deadzone high sliders drag end event
            private void OnDeadzoneHighSliderDragEnd(float value)
            {
                _normalizedCalibrationDict[PedalCalibration.OuterDeadzone] = value;
                
                ActionUtil.RunActionListWithArguments
                (_deadzoneSliderDragEndActionList, 
                    PedalCalibration.OuterDeadzone, 
                    pedalPin,
                    GetFirmwareDeadzoneData(PedalCalibration.OuterDeadzone));
            }

            //Runs OnCalibrationButtonClick method in the MediatorPedalsCalibration 
            private void OnCalibrationButtonOnClick()
            {
                // Listeners run before the messages are shown, so a listener that hides them is
                // overridden here.
                ActionUtil.RunActionListWithArguments(_calibrationButtonOnClickActionList, pedalPin);
                SetWarningMessageActive(true);
                SetTitleMessageActive(true);
            }
            
            private void OnCancelButtonOnClick()
            {
                ActionUtil.RunActionListWithArguments(_cancelButtonOnClickActionList, pedalPin);
                SetWarningMessageActive(false);
            }
            
            #endregion

        #region UISetters

        //Sets the deadzone sliders to the specified normalized value (used in MediatorPedalsCalibration)
        public void SetDeadzoneInUI(PedalCalibration type, ushort value)
        {
            // The incoming deadzone is a percentage. For example 5 becomes 0.05 on the bar.
            var normalizedValueFromServices =
                NormalizationUtil.GetNormalizedValue(value, 0, 100);
            
            _normalizedCalibrationDict[type] = normalizedValueFromServices;
            
            switch (type)
            {
                case PedalCalibration.InnerDeadzone:
                    calibrationBarHandler.SetValue(normalizedValueFromServices, true);
                    break;
                
                case PedalCalibration.OuterDeadzone:
                    calibrationBarHandler.SetValue(normalizedValueFromServices, true, true);
                    break;
                
                // Min and max calibration are stored but have no slider to move.
                case PedalCalibration.MinCalibration:
                case PedalCalibration.MaxCalibration:
                    break;
                
                default:
                    throw new ArgumentOutOfRangeException(nameof(type), type, null);
            }
        }
        
        public void EnterCalibrationMode(PedalCalibrationRangeInfo rangeInfo, bool extendedAnalogValues)
        {
            _calibrationRangeMin = rangeInfo.CalibrationRangeMin;
            _calibrationRangeMax = rangeInfo.CalibrationRangeMax;
            // Only the needed range arrives in raw 0..65535 units and is normalized here. The min
            // and max range are taken as they come and compared directly with normalized input.
            _calibrationRangeNeeded = NormalizationUtil.GetNormalizedValue(rangeInfo.CalibrationRangeNeeded, 0, 65535);
            
            // Min starts at the top of the allowed range so the first reading at or above
            // _calibrationRangeMin replaces it. Max is not reset here; StopCalibrationMode sets it
            // to 0.
            _normalizedCalibrationDict[PedalCalibration.MinCalibration] = _calibrationRangeMax;
            
            _extendedAnalogValues = extendedAnalogValues;
            
            _isCalibrating = true;
        }

        public void StopCalibrationMode()
        {
            _calibrationRangeMin = 0;
            _calibrationRangeMax = 0;
            _calibrationRangeNeeded = 0;
            _normalizedCalibrationDict[PedalCalibration.MinCalibration] = 0;
            _normalizedCalibrationDict[PedalCalibration.MaxCalibration] = 0;
            
            _isCalibrating = false;
        }

        public void SetInputData(PedalInputHolder pedalInputHolder)
        {
            if (_isCalibrating)
            {
                SetCalibrationData(pedalInputHolder);
                return;
            }
            SetRegularInput(pedalInputHolder);
        }

        #region SetInputData
        
        private void SetRegularInput(PedalInputHolder pedalInputHolder)
        {
            var normGamepad = NormalizationUtil.GetNormalizedValue(pedalInputHolder.gamepad, 0, 65535);
            // The outer deadzone is measured down from the top. For example 0.1 puts its edge at
            // 0.9.
            var outerDeadzoneEdge = 1f - _normalizedCalibrationDict[PedalCalibration.OuterDeadzone];
            var normPrimaryArea = normGamepad;
            // A zero input skips the remap, so the primary area collapses onto the inner deadzone
            // edge.
            if (normGamepad > 0)
            {
                // Maps the 0..1 gamepad value back into the space between the two deadzone edges.
                // For example, with inner 0.1 and outer edge 0.9, an input of 0.5 lands at about
                // 0.5 on the bar.
                normPrimaryArea = NormalizationUtil.GetRawValue(normGamepad, 
                    _normalizedCalibrationDict[PedalCalibration.InnerDeadzone], 
                    outerDeadzoneEdge);
            }

            calibrationBarHandler.SetArea(dictInputAreaIndex[PedalInputArea.Primary],
                _normalizedCalibrationDict[PedalCalibration.InnerDeadzone], 
                Mathf.Max(normPrimaryArea, _normalizedCalibrationDict[PedalCalibration.InnerDeadzone]));
            
            var normCalibrated = NormalizationUtil.GetNormalizedValue(pedalInputHolder.calibrated, 0, 65535);
            calibrationBarHandler.SetArea(dictInputAreaIndex[PedalInputArea.DeadzoneLow],
                0,
                Mathf.Min(_normalizedCalibrationDict[PedalCalibration.InnerDeadzone], normCalibrated));
            
            // The high deadzone area only fills once the gamepad output is saturated. Otherwise it
            // has zero width.
            if (normGamepad >= 1)
            {
                calibrationBarHandler.SetArea(dictInputAreaIndex[PedalInputArea.DeadzoneHigh],
                    outerDeadzoneEdge, 
                    Mathf.Max(outerDeadzoneEdge, normCalibrated));
            }
            else
            {
                calibrationBarHandler.SetArea(dictInputAreaIndex[PedalInputArea.DeadzoneHigh],
                    outerDeadzoneEdge, 
                    outerDeadzoneEdge);
            }
            SetInputTextString(GetInputPercentageText(normGamepad));
        }

        private string GetInputPercentageText(float normalizedInput)
        {
            _inputTempPercentage = (normalizedInput * 100);
            _inputThousandsPercentage = (int)(normalizedInput * 1000);
            var inputPercentage = _inputTempPercentage;
            // Values just inside 0% or 100% get one decimal, so they never read as a flat 0% or
            // 100%. For example 0.0004 gives 0.4 thousandths, which truncates to 0 and is bumped
            // to 0.1%. 0.9995 gives 99.9%.
            if (inputPercentage is > 99f and < 100f || inputPercentage is < 1f and > 0f)
            {
                if (_inputThousandsPercentage == 0)
                {
                    _inputThousandsPercentage++;
                }
                // Uses the invariant culture so the decimal separator is always a dot.
                _inputString = ((_inputThousandsPercentage / 10f).ToString(CultureInfo.InvariantCulture) + "%");
            }
            else
            {
                _inputString = ((int)_inputTempPercentage).ToString() + "%";
            }
            return _inputString;
        }

        #region SetCalibrationData

        public void SetCalibrationData(PedalInputHolder pedalInputHolder)
        {
            if (_extendedAnalogValues)
            {
                CheckSensorValuesForCalibration(pedalInputHolder);
            }

            // The cast can wrap if filtered or raw holds a value above 65535.
            var normInput = NormalizationUtil.GetNormalizedValue((ushort)(_extendedAnalogValues ? pedalInputHolder.filtered : pedalInputHolder.raw), 0, 65535);

            // Readings below _calibrationRangeMin are ignored for the minimum, but the maximum has
            // no matching upper bound.
            if (normInput < _normalizedCalibrationDict[PedalCalibration.MinCalibration] && normInput >= _calibrationRangeMin)
            {
                _normalizedCalibrationDict[PedalCalibration.MinCalibration] = normInput;
            }
            
            if (normInput > _normalizedCalibrationDict[PedalCalibration.MaxCalibration])
            {
                _normalizedCalibrationDict[PedalCalibration.MaxCalibration] = normInput;
            }

            // The calibrate button is only enabled here. This method never disables it again once
            // the span is reached.
            if (_normalizedCalibrationDict[PedalCalibration.MaxCalibration] -
                _normalizedCalibrationDict[PedalCalibration.MinCalibration] >= _calibrationRangeNeeded)
            {
                SetButtonInteractable(true);
                SetWarningMessageActive(false);
            }

            // The last argument is passed as true in both calls. The scale runs from the recorded
            // minimum to the allowed range maximum.
            var normInputScaled = NormalizationUtil.GetNormalizedValue(normInput, (_normalizedCalibrationDict[PedalCalibration.MinCalibration]), (_calibrationRangeMax), true);
            var normMaxCalibScaled = NormalizationUtil.GetNormalizedValue
                (_normalizedCalibrationDict[PedalCalibration.MaxCalibration],
                    _normalizedCalibrationDict[PedalCalibration.MinCalibration], 
                    _calibrationRangeMax,
                    true);
            
            calibrationBarHandler.SetArea(dictInputAreaIndex[PedalInputArea.Primary], 0, normMaxCalibScaled);
            calibrationBarHandler.SetArea(dictInputAreaIndex[PedalInputArea.DeadzoneLow], 0, 0);
            calibrationBarHandler.SetArea(dictInputAreaIndex[PedalInputArea.DeadzoneHigh], 0, 0);
            
            SetCalibrationInputSliderValue(normInputScaled);

            if (pedalPin == PedalPin.Brake)
            {
                SetBrakePressureText(normInput);
            }
        }
        
        //Workaround for firmware not actually resetting sensor min and max
        private void CheckSensorValuesForCalibration(PedalInputHolder pedalInputHolder)
        {
            var normMax = NormalizationUtil.GetNormalizedValue(pedalInputHolder.sensorMax, 0, 65535);
            if (_normalizedCalibrationDict[PedalCalibration.SensorMax] != normMax)
            {
                _normalizedCalibrationDict[PedalCalibration.SensorMax] = normMax;
                _normalizedCalibrationDict[PedalCalibration.MaxCalibration] = 0;
            }
            
            var normMin = NormalizationUtil.GetNormalizedValue(pedalInputHolder.sensorMin, 0, 65535);
            if (_normalizedCalibrationDict[PedalCalibration.SensorMin] != normMin)
            {
                _normalizedCalibrationDict[PedalCalibration.SensorMin] = normMin;
                _normalizedCalibrationDict[PedalCalibration.MinCalibration] = 1;
            }
        }
        
        public void SetMaxCalibrationSubTitleText(bool init = false)
        {
            var pedal = MediatorPedalsMaster.CurrentPedal;
            // This brake variant shows no pressure subtitle.
            if (pedal.ActualMechLayout.BrakeVariant == PedalBrakeVariant.BrakeVariantInitiumHall)
            {
                calibrationBarHandler.subTitleInputText.text = "";
                return;
            }
            var maxCalibration = _normalizedCalibrationDict[PedalCalibration.MaxCalibration];
            // On init, the stored brake CalibrationMax from the pedal settings is used instead of
            // the value recorded in this session.
            if (init)
            {
                maxCalibration = GetMaxCalibration();
            }
            var normalizedPressureOfMax = GetNormalizedPressureOfMax(maxCalibration);
            
            var subTitle = $"{normalizedPressureOfMax}" + (pedal.UsesBar() ? " bar" : "");
            calibrationBarHandler.subTitleInputText.text = subTitle;
            
        }

        private float GetMaxCalibration()
        {
            // First throws if the pedal has no analog pin numbered as the brake.
            var pedalPinConfig = MediatorPedalsMaster.CurrentPedal.AnalogSettings.AnalogPins.First(x => x.pinNumber == (int)PedalPin.Brake);
            return NormalizationUtil.GetNormalizedValue(pedalPinConfig.CalibrationMax, 0, 65535);
        }

        public void SetBrakePressureText(float normalizedInput)
        {
            var pedal = MediatorPedalsMaster.CurrentPedal;
            SimDeviceClass simDeviceClass;
            if (MediatorPedalsMaster.ActivePedalsHaveOverrides())
            {
                simDeviceClass = DeviceUpgradeMediator.FindActivePedalClassFromOverride();
            }
            else
            {
                simDeviceClass = pedal.GetDeviceIdentifier().DeviceClass;
            }
            var normalizedPressureOfMax = GetNormalizedPressureOfMax(normalizedInput);
            
            // Only this device class gets the " bar" unit. SetMaxCalibrationSubTitleText uses
            // UsesBar() instead.
            calibrationBarHandler.valueInputSliderText.text = $"{normalizedPressureOfMax}" + (simDeviceClass == SimDeviceClass.PreCommonRacingPedals ? " bar" : "");

        }
        
        private int GetNormalizedPressureOfMax(float normalizedValue)
        {
            var pinInfo = MediatorPedalsMaster.Instance.GetPedalPinRangeInfo(PedalPin.Brake);
            // Percentage of the brake's calibration range, rounded half up and clamped to 0..100.
            // For example, with min 0.2, max 0.8 and input 0.5, the result is 50. If min equals
            // max, the division by zero produces NaN or infinity before the clamp.
            var pressurePercent = Mathf.Clamp(
                (normalizedValue - pinInfo.CalibrationRangeMin) / (pinInfo.CalibrationRangeMax - pinInfo.CalibrationRangeMin) *
                100 + 0.5f, 0, 100);
            return (int)pressurePercent;
        }
        
        #endregion
        #endregion

        public void CheckPedalMapWarning(int pedalPin)
        {
            // pedalPin is used directly as the AnalogPins index here, while GetMaxCalibration
            // searches by pinNumber.
            var curveActive = MediatorPedalsMaster.CurrentPedal.AnalogSettings
                .AnalogPins[pedalPin].ResponseCurveActive;
            var endPointFromCurrentPedal = MediatorPedalsMaster.CurrentPedal.AnalogSettings
                .AnalogPins[pedalPin].ResponseCurve.Last();
            // Warns when an active response curve ends below full output 65535, because the pedal
            // then cannot reach 100%.
            if (curveActive && endPointFromCurrentPedal < 65535)
            {
                SetPedalMapsWarningActive(true);
                return;
            }
            SetPedalMapsWarningActive(false);
        }

        #region SetUIActiveState

        private void SetPedalMapsWarningActive(bool state)
        {
            calibrationBarHandler.SetPedalMapsWarningActive(state);
        }

        private void SetCalibrationInputSliderValue(float value)
        {
            calibrationBarHandler.SetInputSliderValue(value);
        }
        
        public void SetCanvasGroupState(bool state)
        {
            calibrationBarHandler.SetCanvasGroupState(state);
        }

        public void SetButtonText(string text, bool cancelButton = false)
        {
            calibrationBarHandler.SetButtonText(text, cancelButton);
        }
        
        public void SetInputTextActive(bool state)
        {
            calibrationBarHandler.SetInputValueTextActive(state);
        }
        
        private void SetInputTextString(string s)
        {
            calibrationBarHandler.SetInputValueString(s);
        }

        public void SetButtonActive(bool state, bool cancelButton = false)
        {
            calibrationBarHandler.SetButtonActive(state, cancelButton);
        }
        
        public void SetButtonInteractable(bool state, bool cancelButton = false)
        {
            
            calibrationBarHandler.SetButtonInteractable(state, cancelButton);
        }
        
        public void SetDeadzoneSliderText(string str, bool deadzoneMaxSlider = false)
        {
            calibrationBarHandler.SetValueString(str, deadzoneMaxSlider);
        }
        
        public void SetDeadzoneSliderActive(bool state, bool deadzoneMaxSlider = false)
        {
            calibrationBarHandler.SetSliderActive(state, deadzoneMaxSlider);
        }

        public void SetCalibrationInputSliderActive(bool state)
        {
            calibrationBarHandler.SetInputSliderActive(state);
        }
        
        public void SetCalibrationInputSliderTextActive(bool state)
        {
            if (pedalPin == PedalPin.Brake)
            {
                calibrationBarHandler.SetInputSliderTextActive(state);
            }
        }

        public void SetWarningMessageActive(bool state)
        {
            // Shares a GameObject with SetTitleMessageActive, so either call can hide the other's
            // text.
            calibrationBarHandler.calibrationMessageHandler.gameObject.SetActive(state);

            if (state && pedalPin == PedalPin.Brake && MediatorPedalsMaster.CurrentPedal.UsesBar())
            {
                calibrationBarHandler.calibrationMessageHandler.messageText.gameObject.SetActive(true);
                return;
            }
            calibrationBarHandler.calibrationMessageHandler.messageText.gameObject.SetActive(false);
        }

        public void SetTitleMessageActive(bool state)
        {
            calibrationBarHandler.calibrationMessageHandler.gameObject.SetActive(state);

            if (state)
            {
                calibrationBarHandler.calibrationMessageHandler.titleText.gameObject.SetActive(true);
                return;
            }
            calibrationBarHandler.calibrationMessageHandler.titleText.gameObject.SetActive(false);
        }
        
        #endregion

        #endregion
        
        #endregion
        #region PrivateMethods

        #region WorkerMethods

        //Returns the deadzone low or high value as a percentage of the normalized value, for sending to the PedalsDevice
        private ushort GetFirmwareDeadzoneData(PedalCalibration type)
        {
            // Only the deadzone types have a firmware percentage. Anything else yields 0.
            if (type != PedalCalibration.InnerDeadzone && type != PedalCalibration.OuterDeadzone)
            {
                return 0;
            }
            // Rounds half up to a whole percent. For example 0.126 gives 13.
            return (ushort)(_normalizedCalibrationDict[type] * 100 + 0.5f);
        }

        #endregion

        public ushort GetFirmwareData(PedalCalibration type)
        {
            // Converts 0..1 to 0..65535, rounded half up. For example 0.5 gives 32768. A value
            // above 1 would overflow the ushort cast.
            return (ushort)(_normalizedCalibrationDict[type] * 65535 + 0.5f);
        }
        
        public int GetUIData(PedalCalibration type)
        {
            // Truncates rather than rounds. For example 0.129 gives 12.
            return (int)(_normalizedCalibrationDict[type] * 100);
        }
        
        public void SetCalibrationBarGameObjectActive(bool state)
        {
            calibrationBarHandler.gameObject.SetActive(state);
        }
        #endregion

        #region Observer

        public void AddOnDeadzoneChangedAction(Action<PedalCalibration, PedalPin, ushort> action)
        {
            _deadzoneSliderChangedActionList.Add(action);
        }
        
        public void AddOnDeadzoneDragEndAction(Action<PedalCalibration, PedalPin, ushort> action)
        {
            _deadzoneSliderDragEndActionList.Add(action);
        }

        public void AddCalibrationButtonOnClickAction(Action<PedalPin> action)
        {
            _calibrationButtonOnClickActionList.Add(action);
        }
        
        public void AddCancelButtonOnClickAction(Action<PedalPin> action)
        {
            _cancelButtonOnClickActionList.Add(action);
        }


        #endregion
    
    private Dictionary<PedalCalibration, float> _normalizedCalibrationDict = new();
    
    private List<Action<PedalCalibration, PedalPin, ushort>> _deadzoneSliderChangedActionList = new();
    private List<Action<PedalCalibration, PedalPin, ushort>> _deadzoneSliderDragEndActionList = new();
    
    private List<Action<PedalPin>> _calibrationButtonOnClickActionList =
        new();
    
    private List<Action<PedalPin>> _cancelButtonOnClickActionList =
        new();
    
    //This dictionary handles how many areas will be made and where the areas should be located, based on the input type.
    //They will be set to 0 if not needed for a specific input
    //Note that if an area is added with an input type that colors the bar, the right area must be colored.
    private Dictionary<PedalInputArea, int> dictInputAreaIndex = new();
    }
}
