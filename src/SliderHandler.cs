/*
 * Wraps a UI slider and its label, passing value changes and drag-end to registered callbacks.
 * Each callback may return label text that replaces the label, and the last non-null return wins.
 * The slider listener is attached only with the first value callback, so a handler with only
 * drag-end callbacks never listens to value changes.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class SliderHandler : MonoBehaviour, IPointerUpHandler
{
    [SerializeField] private Slider slider;
    [SerializeField] private TMP_Text valueText;

    private readonly List<Func<float, string>> _onValueChangedDelegates = new List<Func<float, string>>();
    private readonly List<Func<float, string>> _onDragEndDelegates = new List<Func<float, string>>();
    private bool _subscribedToSlider;

    public void AddToSliderDelegate(Func<float, string> onValueChanged)
    {
        if (!_subscribedToSlider)
        {
            // The flag stops a second listener from being added, which would run every callback
            // twice.
            _subscribedToSlider = true;
            slider.onValueChanged.AddListener(OnSliderValueChanged);
        }
        _onValueChangedDelegates.Add(onValueChanged);
    }

    public void AddToSliderDelegateDragEnd(Func<float, string> onDragEnd)
    {
        _onDragEndDelegates.Add(onDragEnd);
    }

    public void SetInteractable(bool state)
    {
        slider.interactable = state;
    }

    public void SetSliderValue(float normalizedValue, bool updateText, bool notify)
    {
        // Set silently so the slider's own event does not fire; notify then runs the value
        // callbacks once directly.
        slider.SetValueWithoutNotify(normalizedValue);
        if (updateText && valueText != null)
        {
            // The label shows whole percent, truncated, so 0.456 becomes 45%.
            valueText.text = (int)(normalizedValue * 100) + "%";
        }
        if (notify)
        {
            RunDelegates(_onValueChangedDelegates, slider.value);
        }
    }

    public void OnPointerUp(PointerEventData eventData)
    {
        RunDelegates(_onDragEndDelegates, slider.value);
    }

    private void OnSliderValueChanged(float value)
    {
        RunDelegates(_onValueChangedDelegates, value);
    }

    private void RunDelegates(List<Func<float, string>> delegates, float value)
    {
        // Iterates over a copy, so a callback can register more callbacks without breaking the
        // loop.
        foreach (var sliderDelegate in new List<Func<float, string>>(delegates))
        {
            string text = sliderDelegate(value);
            if (text != null && valueText != null)
            {
                valueText.text = text;
            }
        }
    }
}
