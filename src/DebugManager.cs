/*
 * Keeps static runtime flags (debug build, playing, editor, paused), filled in at Awake and on
 * pause events, and wires one UI button to run every registered action.
 */
using System;
using System.Collections.Generic;
using ServicesAndManagers;
using UnityEngine;
using UnityEngine.UI;
public class DebugManager : SingletonMonoBehaviour<DebugManager>
{
    /// <summary>
    /// Set when the game is built in Debug or loaded in the editor directly.
    /// </summary>
    public static bool IsDebugging;
    public static bool IsPlaying;
    public static bool IsEditor;
    public static bool IsPaused;

    public Button debugButton1;

    public List<Action> debugButton1Actions = new List<Action>();

    private void Awake()
    {
        IsDebugging = Debug.isDebugBuild;
        IsPlaying = Application.isPlaying;
        IsEditor = Application.isEditor;
        SubscribeToButtons();
    }

    private void OnApplicationPause(bool pauseStatus)
    {
        IsPaused = pauseStatus;
    }

    /// <summary>
    /// Called by the quit teardown before the log file is written.
    /// </summary>
    public static void OnQuit()
    {
        IsPlaying = false;
    }

    private void SubscribeToButtons()
    {
        // The list is read at click time, so actions added after Awake still run, in the order
        // they were added.
        debugButton1.onClick.AddListener(() =>
        {
            foreach (var action in debugButton1Actions)
            {
                action();
            }
        });
    }

    public static void AddDebugButton1Action(Action action)
    {
        Instance.debugButton1Actions.Add(action);
    }
}
