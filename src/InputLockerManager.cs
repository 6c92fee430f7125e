/*
 * Drives a full-screen input locker overlay with a spinner, a title, a message and a loading bar.
 * The static setters can be called from any thread: they only record the wanted state under a
 * single lock. The singleton's Update copies the whole state under that lock and then applies it
 * to the scene objects. A change therefore appears on the next frame, and when several calls land
 * between frames, the last value of each setting wins.
 */
using ServicesAndManagers;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class InputLockerManager : SingletonMonoBehaviour<InputLockerManager>
{
    [SerializeField] private GameObject lockerRoot;
    [SerializeField] private GameObject spinner;
    [SerializeField] private GameObject title;
    [SerializeField] private TMP_Text messageText;
    [SerializeField] private Slider loadingBar;

    // Callers are device workers and DFU progress events, so the wanted state is stored here and
    // applied by Update on the main thread.
    private static readonly object StateLock = new object();
    /// <summary>
    /// Defaults: locker hidden, spinner, title and message shown, loading bar hidden, empty
    /// message.
    /// </summary>
    private static bool _lockerEnabled;
    private static bool _spinnerEnabled = true;
    private static bool _titleEnabled = true;
    private static bool _messageTextEnabled = true;
    private static bool _loadingBarEnabled;
    private static string _messageTextString = string.Empty;
    private static float _loadingBarValue;

    public static void EnableInputLocker()
    {
        lock (StateLock)
        {
            _lockerEnabled = true;
        }
    }

    public static void DisableInputLocker()
    {
        lock (StateLock)
        {
            _lockerEnabled = false;
        }
    }

    /// <summary>
    /// Reports the requested state, which reaches the screen only at the next Update.
    /// </summary>
    public static bool IsInputLockerActive()
    {
        lock (StateLock)
        {
            return _lockerEnabled;
        }
    }

    public static void SetSpinnerEnable(bool state)
    {
        lock (StateLock)
        {
            _spinnerEnabled = state;
        }
    }

    public static void SetTitleEnable(bool state)
    {
        lock (StateLock)
        {
            _titleEnabled = state;
        }
    }

    public static void SetMessageTextEnable(bool state)
    {
        lock (StateLock)
        {
            _messageTextEnabled = state;
        }
    }

    public static void SetLoadingBarEnable(bool state)
    {
        lock (StateLock)
        {
            _loadingBarEnabled = state;
        }
    }

    public static void SetMessageTextString(string text)
    {
        lock (StateLock)
        {
            _messageTextString = text;
        }
    }

    public static void SetLoadingBarValueNormalized(float value)
    {
        lock (StateLock)
        {
            // Stored as given; the loading bar applies its own range when Update sets it.
            _loadingBarValue = value;
        }
    }

    private void Update()
    {
        bool lockerEnabled, spinnerEnabled, titleEnabled, messageTextEnabled, loadingBarEnabled;
        string messageTextString;
        float loadingBarValue;
        // The copy is taken under the lock, and the scene objects are touched outside it, so each
        // frame applies one consistent set of values.
        lock (StateLock)
        {
            lockerEnabled = _lockerEnabled;
            spinnerEnabled = _spinnerEnabled;
            titleEnabled = _titleEnabled;
            messageTextEnabled = _messageTextEnabled;
            loadingBarEnabled = _loadingBarEnabled;
            messageTextString = _messageTextString;
            loadingBarValue = _loadingBarValue;
        }

        spinner.SetActive(spinnerEnabled);
        title.SetActive(titleEnabled);
        messageText.gameObject.SetActive(messageTextEnabled);
        messageText.text = messageTextString;
        loadingBar.gameObject.SetActive(loadingBarEnabled);
        // Setting the value without notify keeps the bar's onValueChanged listeners from firing on
        // every frame.
        loadingBar.SetValueWithoutNotify(loadingBarValue);
        lockerRoot.SetActive(lockerEnabled);
    }
}
