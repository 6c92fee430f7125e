/*
 * Wraps a UI toggle: callbacks subscribe to its changes, its state can be set with or without
 * firing them, and a separate root object controls its visibility.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

public class ToggleButtonHandler : MonoBehaviour
{
    [SerializeField] private Toggle toggle;
    [SerializeField] private GameObject visualRoot;

    public void AddToToggleButtonDelegate(Action<bool> action)
    {
        toggle.onValueChanged.AddListener(action.Invoke);
    }

    public void SetButtonState(bool state, bool withoutNotify)
    {
        if (withoutNotify)
        {
            toggle.SetIsOnWithoutNotify(state);
            return;
        }
        // Setting isOn fires the listeners only when the value actually changes.
        toggle.isOn = state;
    }

    public bool GetButtonState()
    {
        return toggle.isOn;
    }

    public void SetVisibility(bool visible)
    {
        visualRoot.SetActive(visible);
    }
}
