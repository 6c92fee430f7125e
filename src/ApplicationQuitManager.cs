/*
 * Holds back Unity's quit request so registered quit actions can run and devices can save and be
 * disposed before the process exits. ApplicationWantsToQuit refuses the first request and starts
 * two coroutines: one tears down the devices within quitTimeoutSeconds, and a backstop forces the
 * quit one second after that budget. Each coroutine sets its flag (quitActionsRun or
 * forceQuitTimerHit) before calling Application.Quit again, so that second request is let through.
 * In the editor the same teardown runs synchronously, with Thread.Sleep polling, and the quit is
 * allowed at once. Quit() only sets a flag, and the request is issued from Update.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using QuavaVex.Services;
using QuavaVex.Services.SoftwareUpdate;
using QuavaVex.Services.USBHandler;
using QuavaVex.SimSportsDevices;
using QuavaVex.SimSportsDevices.Manager;
using QuavaVex.SimSportsDevices.Devices;
using QuavaVex.SimSportsDevices.Devices.Pedals;
using Mediators.LedRendering;
using ServicesAndManagers;
using ServicesAndManagers.ProfileManagers;
using UnityEngine;
using UnityEngine.Localization;

public class ApplicationQuitManager : SingletonMonoBehaviour<ApplicationQuitManager>
{
    /// <summary>
    /// The time budget for the disposal loop. The force-quit timer waits this value plus one
    /// second.
    /// </summary>
    [SerializeField]
    private float quitTimeoutSeconds = 5f;
    /// <summary>
    /// Before quitting, the coroutine pads its run to at least this many seconds, so the input
    /// locker stays up that long.
    /// </summary>
    [SerializeField]
    private float inputLockerMinTime = 2f;
    [SerializeField]
    private LocalizedString localizedStringInputLockerMessage;

    /// <summary>
    /// Filled by AddApplicationQuitAction and run through ActionUtil.RunActionList at the start of
    /// either quit path.
    /// </summary>
    private List<Action> onQuitActions = new List<Action>();
    /// <summary>
    /// Set only at the end of RunQuitActionsWithTimeout, so the coroutine's own Application.Quit
    /// call is allowed through.
    /// </summary>
    private bool quitActionsRun;
    private bool forceQuitTimerHit;
    /// <summary>
    /// These two guards stop repeated quit requests (for example, one per frame from Update) from
    /// starting the coroutines twice.
    /// </summary>
    private bool forceQuitRoutineRunning;
    private bool quitActionsRoutineRunning;

    /// <summary>
    /// Set to true when either teardown path begins, and never reset in this class.
    /// </summary>
    public static bool IsQuitting;

    private void Awake()
    {
        // A wantsToQuit handler that returns false cancels the pending quit.
        Application.wantsToQuit += ApplicationWantsToQuit;
    }

    private bool quitOnUpdate;

    private void Update()
    {
        // Once set, the flag stays set, so Application.Quit is requested every frame. While
        // teardown runs, those requests are refused and the coroutine guards make each new start
        // exit at once.
        if (quitOnUpdate)
        {
            Application.Quit();
        }
    }

    private bool ApplicationWantsToQuit()
    {
        if (Application.isEditor)
        {
            // Blocks the main thread for up to the timeout, then lets the editor stop.
            QuitInEditor(quitTimeoutSeconds);
            return true;
        }

        // During a firmware update, the quit is refused without starting any teardown, so a later
        // request is checked again from the top.
        if (SoftwareUpdateService.IsUpdatingFirmware)
        {
            return false;
        }

        if (forceQuitTimerHit)
        {
            return true;
        }

        if (quitActionsRun)
        {
            return true;
        }

        // The backstop gets one extra second so the normal path can use its full budget first.
        // With the default of 5, the forced quit comes after 6 seconds of real time.
        StartCoroutine(ForceQuitOnTimeout(quitTimeoutSeconds + 1));
        StartCoroutine(RunQuitActionsWithTimeout(quitTimeoutSeconds));

        // Cancels this request. One of the coroutines calls Application.Quit again later.
        return false;
    }

    public static void AddApplicationQuitAction(Action action)
    {
        // Null actions are ignored. Non-null ones are stored on the singleton, so Instance must
        // exist.
        if (action == null)
        {
            return;
        }
        Instance.onQuitActions.Add(action);
    }

    private IEnumerator RunQuitActionsWithTimeout(float timeout)
    {
        if (quitActionsRoutineRunning)
        {
            yield break;
        }
        IsQuitting = true;
        quitActionsRoutineRunning = true;
        // The loop budget is measured with Time.time, while the force-quit timer uses real time.
        var timeAtCoroutineStart = Time.time;
        var waitForEndOfFrame = new WaitForEndOfFrame();

        ErrorInformer.AddMessage("--- Running Quit Actions ---");
        EnableInputLocker();
        ActionUtil.RunActionList(onQuitActions);

        // Waits for any USB device scan to finish before the device lists are taken.
        while (USBDeviceService.IsCheckingForUsbDevices)
        {
            yield return waitForEndOfFrame;
        }
        
        List<SimSportsDevice> devices = new List<SimSportsDevice>();
        // Both maps are copied and cleared under the shared lock, so from here on only this
        // coroutine holds these devices.
        lock (GlobalDeviceManager.ListsLock)
        {
            devices.AddRange(GlobalDeviceManager.ConnectedSimSportsDevices.Values);
            devices.AddRange(GlobalDeviceManager.InitializingSimSportsDevices.Values);
            GlobalDeviceManager.ConnectedSimSportsDevices.Clear();
            GlobalDeviceManager.InitializingSimSportsDevices.Clear();
        }
        
        // Waits for the LED mediator to set its quit colour. If there are no devices, this wait is
        // skipped.
        while (!SingletonMonoBehaviour<LedMediatorMaster>.Instance.hasSetColorOnQuit && devices.Any())
        {
            yield return waitForEndOfFrame;
        }

        foreach (var device in devices)
        {
            // Every device is prepared before the loop; ReadyToDispose is then checked on each
            // pass.
            device.PrepareForDispose();
        }
        bool isSaving = false;
        // Dispose tasks below remove devices from the list on worker threads, so the main thread
        // reads a copy of it, refreshed under the list's lock on each pass.
        SimSportsDevice[] devicesSnapshot = devices.ToArray();

        // One pass per frame until every device is disposed or the budget runs out.
        while (Time.time - timeAtCoroutineStart < timeout)
        {
            if (!InputLockerManager.IsInputLockerActive())
            {
                EnableInputLocker();
            }

            lock (devices)
            {
                devicesSnapshot = devices.ToArray();
            }

            // An empty list passes this check at once, so the loop ends on its first pass.
            if (devicesSnapshot.All(x => x.disposed))
            {
                break;
            }

            for (int i = 0; i < devicesSnapshot.Length; i++)
            {
                var device = devicesSnapshot[i];
                // Only the first pedal met triggers a save, and isSaving is never reset, so the
                // save runs once per quit. The save goes to MediatorPedalsMaster.CurrentPedal, not
                // to the device being looped over.
                if (device.GetDeviceIdentifier().DeviceType == SimDeviceType.Pedal && !isSaving)
                {
                    bool profileSaved = false;
                    try
                    {
                        isSaving = true;
                        MediatorPedalsMaster.CurrentPedal.PedalGeneralFunctionsService.SaveAllSettingsWithAction();
                        // The dummy command is queued behind the save commands. When it runs, it
                        // marks the save as processed.
                        MediatorPedalsMaster.CurrentPedal.analogService.AddDummyCommandToQueue(() => profileSaved = true);
                    }
                    catch (Exception e)
                    {
                        ErrorInformer.AddErrorWithTrace(e.Message, e.StackTrace);
                        // The callback may never be queued, so the wait below must not wait for it.
                        profileSaved = true;
                    }
                    
                    // This wait has no timeout of its own. ForceQuitOnTimeout still fires if it
                    // never completes.
                    yield return new WaitUntil(() => profileSaved);
                }
                
                try
                {
                    // The disposeRunning and disposed checks stop a device from getting a second
                    // dispose task on a later pass.
                    if (device.ReadyToDispose && !device.disposeRunning && !device.disposed)
                    {
                        // Disposal runs on the thread pool. Removal takes the same lock that
                        // guards the snapshot copy taken at the top of each pass.
                        Task.Run(() =>
                        {
                            device.Dispose();
                            lock (devices)
                            {
                                devices.Remove(device);
                            }
                        });
                    }
                }
                catch (Exception e)
                {
                    ErrorInformer.AddErrorWithTrace(e.Message, e.StackTrace);
                }
            }

            yield return waitForEndOfFrame;
        }

        // After the loop ends, waits for dispose tasks still in progress. This wait is not bounded
        // by the timeout.
        while (devicesSnapshot.Any(x => x.disposeRunning))
        {
            yield return waitForEndOfFrame;
        }

        // Marks DebugManager.IsPlaying as false before the log file is written.
        DebugManager.OnQuit();
        if (!Application.isEditor)
        {
            SingletonMonoBehaviour<LogFileManager>.Instance.WriteLogFile();
        }

        // For example, with a minimum of 2 seconds and teardown done after 0.5 seconds, it waits
        // another 1.5 seconds of real time.
        if ((Time.time - timeAtCoroutineStart) < inputLockerMinTime)
        {
            yield return new WaitForSecondsRealtime(inputLockerMinTime - (Time.time - timeAtCoroutineStart));
        }

        // Set before Application.Quit so ApplicationWantsToQuit returns true for this request.
        quitActionsRun = true;
        quitActionsRoutineRunning = false;
        Application.Quit();
    }

    /// <summary>
    /// The synchronous editor version of the teardown. It leaves the global device lists intact and
    /// does not remove disposed devices from its local list.
    /// </summary>
    private void QuitInEditor(float timeout)
    {
        try
        {
            DateTime startTime = DateTime.Now;
            IsQuitting = true;
            EnableInputLocker();
            ActionUtil.RunActionList(onQuitActions);

            List<SimSportsDevice> devices = new List<SimSportsDevice>();
            devices.AddRange(GlobalDeviceManager.ConnectedSimSportsDevices.Values);
            devices.AddRange(GlobalDeviceManager.InitializingSimSportsDevices.Values);

            foreach (var device in devices)
            {
                device.PrepareForDispose();
            }
            bool pedalSaveStarted = false;

            // Polls every 20 ms on the main thread until every device is disposed or the timeout
            // is reached.
            while ((DateTime.Now - startTime).TotalSeconds < timeout)
            {
                if (!InputLockerManager.IsInputLockerActive())
                {
                    EnableInputLocker();
                }

                if (devices.All(x => x.disposed))
                {
                    break;
                }
                
                foreach (var device in devices)
                {
                    // A pedal that is being saved is skipped for disposal on this pass and is
                    // checked again on the next one; it is saved once, on the first such pass.
                    if (device.GetDeviceIdentifier().DeviceType == SimDeviceType.Pedal && IsPedalBeingSavedTo((SimSportsPedal) device))
                    {
                        var pedal =  (SimSportsPedal) device;
                        if (!pedalSaveStarted)
                        {
                            pedalSaveStarted = true;
                            // The settings are written into the pedal's current profile and then
                            // saved through the device service, once per quit.
                            PedalProfileManager.SetSettingsToProfileAndSave(pedal.currentProfileGuid, pedal);
                            pedal.PedalGeneralFunctionsService.SaveAllSettingsWithAction();
                        }
                    }
                    else if (device.ReadyToDispose && !device.disposeRunning && !device.disposed)
                    {
                        // Unlike the coroutine, this path only disposes and relies on each
                        // device's disposed flag to end the loop.
                        Task.Run(() =>
                        {
                            device.Dispose();
                        });
                    }
                }

                Thread.Sleep(20);
            }

            // This wait is bounded by the same timeout, measured from the start of the method.
            while (devices.Any(x => x.disposeRunning) && (DateTime.Now - startTime).TotalSeconds < timeout)
            {
                Thread.Sleep(20);
            }
        }
        catch (Exception e)
        {
            // The exception is logged and then rethrown to ApplicationWantsToQuit.
            Debug.LogException(e);
            throw;
        }
    }

    private void EnableInputLocker()
    {
        // Shows the spinner, title and message but not the loading bar. The localized message text
        // is set after the locker is enabled.
        InputLockerManager.SetSpinnerEnable(true);
        InputLockerManager.SetLoadingBarEnable(false);
        InputLockerManager.SetTitleEnable(true);
        InputLockerManager.SetMessageTextEnable(true);
        InputLockerManager.EnableInputLocker();
        InputLockerManager.SetMessageTextString(localizedStringInputLockerMessage.GetLocalizedString());
    }

    private IEnumerator ForceQuitOnTimeout(float timeout)
    {
        if (forceQuitRoutineRunning)
        {
            yield break;
        }
        forceQuitRoutineRunning = true;
        // Uses real time, so the quit still happens when the game's time scale is changed.
        yield return new WaitForSecondsRealtime(timeout);
        ErrorInformer.AddMessage("Force quit on timeout");
        yield return new WaitForEndOfFrame();
        yield return new WaitForEndOfFrame();
        if (!Application.isEditor)
        {
            // Outside the editor, the log file is written here because the normal path may not
            // have reached its own write.
            SingletonMonoBehaviour<LogFileManager>.Instance.WriteLogFile();
        }
        // Once this is set, ApplicationWantsToQuit returns true even while the teardown coroutine
        // is still running.
        forceQuitTimerHit = true;
        forceQuitRoutineRunning = false;
        Application.Quit();
    }

    private static bool IsPedalBeingSavedTo(SimSportsPedal pedal)
    {
        // Returns false when there is no mediator instance or no pedal has been found.
        if (SingletonMonoBehaviour<MediatorPedalsMaster>.Instance == null || !MediatorPedalsMaster.pedalFound)
        {
            return false;
        }

        // True only for the mediator's current pedal while the mediator reports that it is saving.
        return pedal == MediatorPedalsMaster.CurrentPedal && SingletonMonoBehaviour<MediatorPedalsMaster>.Instance.IsSaving;
    }

    public static void Quit()
    {
        // The request is issued from the next Update on the main thread, not from this call.
        Instance.quitOnUpdate = true;
    }
}
