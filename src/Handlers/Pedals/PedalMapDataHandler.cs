/*
 * Connects one pedal pin's map editor to firmware data. On each graph edit it resamples the curve
 * at evenly spaced positions, scales the values to 0..65535 and hands the array and the pin to the
 * registered listeners. Init must run first, because it stores the pin, initializes the component
 * handler and subscribes to that handler's edit and edit-end events. Most other methods forward to
 * the component handler, and SetInputData moves a marker to show the live input on the graph.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AwesomeCharts;
using QuavaVex.SimSportsDevices.Devices.Pedals;
using UnityEngine;

namespace Handlers.Pedals
{
    public class PedalMapDataHandler : MonoBehaviour
    {
        /// <summary>
        /// With 11 samples, the curve is read at positions 0, 10, …, 100.
        /// </summary>
        public const int PedalMapDataCount = 11;

        [SerializeField] private PedalMapComponentHandler pedalMapComponentHandler;
        [SerializeField] private RectTransform inputMarker;

        private PedalPin _pin;
        private readonly List<Action<ushort[], PedalPin>> _pedalEditedActions = new List<Action<ushort[], PedalPin>>();
        private readonly List<Action<PedalPin>> _pedalEditedEndActions = new List<Action<PedalPin>>();

        public void Init(PedalPin pin)
        {
            _pin = pin;
            pedalMapComponentHandler.Init();
            pedalMapComponentHandler.AddOnGraphEditedAction(OnGraphEdited);
            pedalMapComponentHandler.AddOnGraphEditedEndAction(OnGraphEditedEnd);
        }

        public void AddPedalEditedAction(Action<ushort[], PedalPin> action)
        {
            _pedalEditedActions.Add(action);
        }

        public void AddPedalEditedEndAction(Action<PedalPin> action)
        {
            _pedalEditedEndActions.Add(action);
        }

        public void SetPedalMapEnabledState(bool state)
        {
            pedalMapComponentHandler.SetGraphEditorEnabledState(state);
        }

        public void SetButtonColorHandlerInGraphEditor(ButtonColorHandler handler)
        {
            pedalMapComponentHandler.SetButtonColorHandlerInGraphEditor(handler);
        }

        public List<LineEntry> GetLineChartEntries()
        {
            return pedalMapComponentHandler.GetLineChartEntries();
        }

        public void SetLineChartEntries(List<LineEntry> entries)
        {
            pedalMapComponentHandler.SetLineChartEntries(entries);
        }

        public void ValidateGraphEditorValues()
        {
            pedalMapComponentHandler.ValidateGraphEditorValues();
        }

        public void SetInputData(int deadzone, int responseCurve)
        {
            // Both inputs are taken as 0..65535 and mapped to 0..1 anchors on the graph; for
            // example 32768 lands at about 0.5.
            Vector2 position = new Vector2(deadzone / 65535f, responseCurve / 65535f);
            inputMarker.anchorMin = position;
            inputMarker.anchorMax = position;
        }

        public ushort[] GetFirmwareDataFromUiData(List<LineEntry> lineEntries, int pedalMapDataCount)
        {
            // pedalMapDataCount must be at least 2, so that the step divisor is not zero.
            float[] xValues = Enumerable.Range(0, pedalMapDataCount)
                .Select(i => i * 100f / (pedalMapDataCount - 1))
                .ToArray();
            float[] yValues = pedalMapComponentHandler.GetYValuesFromExternalEntries(xValues, lineEntries);
            return yValues
                .Select(y => (ushort)Math.Clamp(Math.Round(y / 100.0 * 65535), 0, 65535))
                .ToArray();
        }

        private void OnGraphEdited()
        {
            ushort[] firmwareData = GetFirmwareDataFromUiData(GetLineChartEntries(), PedalMapDataCount);
            // Iterates over a copy, so an action may add or remove listeners without breaking the
            // loop.
            foreach (var action in _pedalEditedActions.ToList())
            {
                action(firmwareData, _pin);
            }
        }

        private void OnGraphEditedEnd()
        {
            // Edit end passes only the pin; listeners that need the data read it themselves.
            ActionUtil.RunActionListWithArguments(_pedalEditedEndActions, _pin);
        }
    }
}
