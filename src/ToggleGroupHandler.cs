/*
 * Keeps a UI toggle in step with a PlayerPrefs entry. On Awake the stored value (1 = on, default
 * off) is shown without firing events. Later user changes are saved first and then handed, with
 * the registered callbacks, to ActionUtil.RunActionListWithArguments.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class ToggleGroupHandler : MonoBehaviour
{
    [SerializeField] private Toggle pedalsToggle;
    [SerializeField] private GameObject visualRoot;
    [SerializeField] private string prefsKey;

    private readonly List<Action<bool>> _toggleActions = new List<Action<bool>>();

    private void Awake()
    {
        pedalsToggle.SetIsOnWithoutNotify(PlayerPrefs.GetInt(prefsKey, 0) == 1);
        pedalsToggle.onValueChanged.AddListener(OnToggleChanged);
    }

    public void AddToggleAction(Action<bool> action)
    {
        _toggleActions.Add(action);
    }

    public void SetToggleGroupVisibilityState(bool visible)
    {
        visualRoot.SetActive(visible);
    }

    public void SetToggleState(bool state, bool save)
    {
        // Changes made here bypass onValueChanged, so the registered callbacks do not run. The
        // save flag alone decides whether PlayerPrefs is written.
        pedalsToggle.SetIsOnWithoutNotify(state);
        if (save)
        {
            SaveState(state);
        }
    }

    public bool GetToggleStateAsBool()
    {
        return pedalsToggle.isOn;
    }

    private void OnToggleChanged(bool state)
    {
        SaveState(state);
        ActionUtil.RunActionListWithArguments(_toggleActions, state);
    }

    private void SaveState(bool state)
    {
        PlayerPrefs.SetInt(prefsKey, state ? 1 : 0);
        PlayerPrefs.Save();
    }
}
