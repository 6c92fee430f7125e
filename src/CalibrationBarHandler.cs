/*
 * Drives a calibration bar UI made of a bottom and a top draggable slider, a read-only input
 * slider, colored area images, a calibration and a cancel button, and their text labels. Other
 * code subscribes to slider moves, drag ends and button clicks through the Add…Action methods. It
 * pushes display state back through the Set methods, so the bar holds no calibration logic of its
 * own. Colored areas are claimed once each through AddArea, and the returned index is then used to
 * place them along the bar with SetArea.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class CalibrationBarHandler : MonoBehaviour
{
    /// <summary>
    /// Keyed by color style name; AddArea throws KeyNotFoundException for a style name that is not
    /// listed here.
    /// </summary>
    private static readonly Dictionary<string, Color> StyleColors = new Dictionary<string, Color>
    {
        { ColorStyleNames.PRIMARYBACKGROUND, new Color(0.35f, 0.35f, 0.35f) }
    };

    [SerializeField] private SliderHandler bottomSlider;
    [SerializeField] private SliderHandler topSlider;
    [SerializeField] private Slider inputSlider;
    [SerializeField] private List<Image> areaImages;
    [SerializeField] private Button calibrationButton;
    [SerializeField] private Button cancelButton;
    [SerializeField] private TMP_Text calibrationButtonText;
    [SerializeField] private TMP_Text cancelButtonText;
    [SerializeField] private TMP_Text inputValueText;
    [SerializeField] private TMP_Text bottomSliderText;
    [SerializeField] private TMP_Text topSliderText;
    [SerializeField] private GameObject pedalMapsWarning;
    [SerializeField] private CanvasGroup canvasGroup;

    public TMP_Text subTitleInputText;
    public TMP_Text valueInputSliderText;
    public CalibrationMessageHandler calibrationMessageHandler;

    // Image 0 is the bar's own primary area, so added areas start at 1.
    private int _nextAreaIndex = 1;

    /// <summary>
    /// Claims the next free area image, colors it and returns its index for SetArea; each image is
    /// handed out once, so with four images the calls return 1, 2 and 3 and the fourth call throws.
    /// </summary>
    public int AddArea(string colorStyleName)
    {
        if (_nextAreaIndex >= areaImages.Count)
        {
            throw new InvalidOperationException($"No unused area image left on {name}");
        }
        int index = _nextAreaIndex++;
        areaImages[index].color = StyleColors[colorStyleName];
        return index;
    }

    /// <summary>
    /// from and to are fractions of the bar width in 0..1 written as anchors, and the area always
    /// spans the full height; for example 0.1 and 0.3 cover 10% to 30% of the bar.
    /// </summary>
    public void SetArea(int index, float from, float to)
    {
        RectTransform rectTransform = areaImages[index].rectTransform;
        rectTransform.anchorMin = new Vector2(from, 0);
        rectTransform.anchorMax = new Vector2(to, 1);
    }

    /// <summary>
    /// Here and in SetValueString and SetSliderActive, the topSlider parameter hides the field of
    /// the same name, so GetSlider is used to reach the SliderHandler; the cancelButton parameter
    /// hides its field in the button methods in the same way.
    /// </summary>
    public void SetValue(float normalized, bool withoutNotify, bool topSlider = false)
    {
        GetSlider(topSlider).SetSliderValue(normalized, false, !withoutNotify);
    }

    public void AddCalibrationBarChangedAction(Action<float> action)
    {
        // The action is wrapped because slider delegates return a string, see RunSliderAction;
        // each call adds one more subscriber.
        bottomSlider.AddToSliderDelegate(value => RunSliderAction(action, value));
    }

    public void AddCalibrationBarTopChangedAction(Action<float> action)
    {
        topSlider.AddToSliderDelegate(value => RunSliderAction(action, value));
    }

    public void AddCalibrationBarOnDragEndAction(Action<float> action)
    {
        bottomSlider.AddToSliderDelegateDragEnd(value => RunSliderAction(action, value));
    }

    public void AddCalibrationBarTopOnDragEndAction(Action<float> action)
    {
        topSlider.AddToSliderDelegateDragEnd(value => RunSliderAction(action, value));
    }

    public void AddButtonCalibrationClickedAction(Action action)
    {
        // Each call adds another listener to the button; nothing in this class removes them.
        calibrationButton.onClick.AddListener(action.Invoke);
    }

    public void AddButtonCancelClickedAction(Action action)
    {
        cancelButton.onClick.AddListener(action.Invoke);
    }

    public void SetPedalMapsWarningActive(bool state)
    {
        pedalMapsWarning.SetActive(state);
    }

    public void SetInputSliderValue(float value)
    {
        // Assigning value directly also fires the input slider's own onValueChanged listeners.
        inputSlider.value = value;
    }

    public void SetCanvasGroupState(bool state)
    {
        // The flag is inverted: true dims the bar to 20% opacity and blocks clicks and raycasts
        // for everything under the group, and false restores full opacity and input.
        canvasGroup.alpha = state ? 0.2f : 1f;
        canvasGroup.interactable = !state;
        canvasGroup.blocksRaycasts = !state;
    }

    public void SetButtonText(string text, bool cancelButton)
    {
        (cancelButton ? cancelButtonText : calibrationButtonText).text = text;
    }

    public void SetButtonActive(bool state, bool cancelButton)
    {
        GetButton(cancelButton).gameObject.SetActive(state);
    }

    public void SetButtonInteractable(bool state, bool cancelButton)
    {
        GetButton(cancelButton).interactable = state;
    }

    public void SetInputValueTextActive(bool state)
    {
        inputValueText.gameObject.SetActive(state);
    }

    public void SetInputValueString(string text)
    {
        inputValueText.text = text;
    }

    public void SetValueString(string text, bool topSlider)
    {
        (topSlider ? topSliderText : bottomSliderText).text = text;
    }

    public void SetSliderActive(bool state, bool topSlider)
    {
        GetSlider(topSlider).gameObject.SetActive(state);
    }

    public void SetInputSliderActive(bool state)
    {
        inputSlider.gameObject.SetActive(state);
    }

    public void SetInputSliderTextActive(bool state)
    {
        valueInputSliderText.gameObject.SetActive(state);
    }

    private SliderHandler GetSlider(bool top)
    {
        return top ? topSlider : bottomSlider;
    }

    private Button GetButton(bool cancel)
    {
        return cancel ? cancelButton : calibrationButton;
    }

    /// <summary>
    /// Slider delegates take a float and return a string; this adapter runs the action and always
    /// returns null.
    /// </summary>
    private static string RunSliderAction(Action<float> action, float value)
    {
        action(value);
        return null;
    }
}
