/*
 * Provides the base for USB device communicators: each one starts its own worker thread that runs
 * queued device actions one at a time. The worker serves the primary FIFO queue first, then the
 * keyed replacement queue, and runs the LED action only when both are empty. A host communicator
 * can take on other communicators, and its worker then serves their queues in turn while their own
 * workers idle. Halts, direct sends, firmware updates and a repeating specified action all hold
 * off the queues. Subclasses supply the read/send transport and handle closing, and Dispose stops
 * gamepad threads, clears the queues and joins the worker.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using QuavaVex.Services;
using QuavaVex.Services.DAO;
using QuavaVex.Services.DAO.DataObjects;
using QuavaVex.Services.SoftwareUpdate;
using Assets.Race_Hub_Scripts.Utils;
using QuavaVex.SimSportsDevices;
using QuavaVex.SimSportsDevices.Devices;


namespace QuavaVex.Services.DAO
{
    public abstract class DeviceUsbCommunicator : IDisposable
    {
        /// <summary>
        /// Default timeout for the abstract read and send methods; AddToQueue also uses it as the
        /// queue length above which a warning is logged.
        /// </summary>
        public const int DefaultTimeoutMs = 100;

        protected string usbPath;

        public int BufferSize { get; protected set; }
        public uint UBufferSize { get; protected set; }
        public int PayloadSize { get; protected set; }
        public bool ExecutionThreadPaused { get; private set; }

        /// <summary>
        /// Written only by the worker thread on each pass, so callers see the state that was chosen
        /// most recently.
        /// </summary>
        public QueueExecutionState QueueExecutionState { get; private set; }

        public readonly SimSportsDevice Device;

        public int QueueSleepTime { get; }

        public bool LedActionSet => _ledActionSet;

        
        protected Thread thread;

        protected ConcurrentQueue<Action> Queue;


        
        /// <summary>
        /// The communicator whose queues the current pass serves, either this one or a hosted one,
        /// picked by SetCommunicatorToExecuteFrom.
        /// </summary>
        private DeviceUsbCommunicator currentCommunicatorToExecuteFrom;

        /// <summary>
        /// Starts with this communicator (added in the constructor), so the host's own queues take
        /// part in the rotation; it is locked whenever entries are added, removed or picked.
        /// </summary>
        private readonly List<DeviceUsbCommunicator> hostedDeviceCommunicators = new();

        protected Task sendTask;
        protected Task sendAndReceiveTask;
        protected Task readTask;
        private bool _ledActionSet;
        private bool _clearLedActionSet;

        protected SimDeviceType _type = SimDeviceType.None;
        private Action _ledAction;
        /// <summary>
        /// Keyed by command and served only when the primary Queue is empty.
        /// </summary>
        protected ConcurrentUniqueReplacementQueue<UniqueReplacementQueueCommand, Action> UniqueReplacementQueue = new();

        private readonly List<Thread> _gamepadCollectionThreadsList = new List<Thread>();
        private Action tempAction;
        /// <summary>
        /// Together with timeToHaltFor this sets a halt window; at their default values the elapsed
        /// time is never below zero, so no halt happens until HaltQueueExecutionForTime is called.
        /// </summary>
        private DateTime dateTimeAtHaltRequest;
        private float timeToHaltFor;
        private bool _executeSpecifiedAction;
        private Action _specifiedAction;
        /// <summary>
        /// isSendingFromQueue is set only around one dequeued action; isSendingDirect is only read
        /// here, and while it is true the worker pauses.
        /// </summary>
        public bool isSendingFromQueue;
        public bool isSendingDirect;
        public bool isSyncing;

        protected bool disposed;
        protected bool disposePending;
        protected readonly CancellationTokenSource CancellationTokenSourceQueueExecutionThread = new CancellationTokenSource();
        protected CancellationToken CancellationTokenQueueExecutionThread;

        /// <summary>
        /// It is incremented before use, so with three entries and a value of 0 the first pick is
        /// index 1.
        /// </summary>
        private int LastHostedDeviceIndex;
        private bool CheckedOwnQueues;
        private bool isHosted;


        /// <summary>
        /// The worker thread starts here, before any derived constructor body runs.
        /// </summary>
        public DeviceUsbCommunicator(string usbPath, SimSportsDevice device, int queueSleepTime = 1, bool clearLedActionSet = true)
        {
            this.usbPath = usbPath;
            Device = device;
            QueueSleepTime = queueSleepTime;
            _clearLedActionSet = clearLedActionSet;
            Queue = new ConcurrentQueue<Action>();

            hostedDeviceCommunicators.Add(this);

            CancellationTokenQueueExecutionThread = CancellationTokenSourceQueueExecutionThread.Token;
            thread = new Thread(ExecuteActions);
            thread.Start();
        }

        /// <summary>
        /// Once hosted, the added communicator's own worker only sleeps, and this host's worker
        /// serves its queues.
        /// </summary>
        public void AddHostedDevice(DeviceUsbCommunicator communicator)
        {
            lock (hostedDeviceCommunicators)
                hostedDeviceCommunicators.Add(communicator);
            communicator.isHosted = true;
        }

        /// <summary>
        /// Unknown communicators are ignored. Clearing isHosted lets the removed communicator's
        /// worker, which kept looping, serve its own queues again.
        /// </summary>
        public void RemoveHostedDevice(DeviceUsbCommunicator communicator)
        {
            lock (hostedDeviceCommunicators)
            {
                if (!hostedDeviceCommunicators.Contains(communicator))
                    return;

                hostedDeviceCommunicators.Remove(communicator);
            }
            communicator.isHosted = false;
        }

        /// <summary>
        /// Actions are dropped silently while the device is disconnected. At more than 500 queued
        /// the action is rejected and logged. If more than 100 remain after enqueuing, it is kept
        /// and a warning is logged, so a count of 101 is accepted with a warning and 501 is
        /// refused.
        /// </summary>
        public virtual void AddToQueue(Action action)
        {
            if (!Device.connected)
                return;

            if (Queue.Count > 500)
            {
                ErrorInformer.AddMessageWithTrace($"DeviceCommunication queue is over 500 long - action was not added to avoid queue overload - count {Queue.Count}\n " + $"Device: {Device.GetDeviceUSBPath()}", System.Environment.StackTrace);
                return;
            }

            Queue.Enqueue(action);
            if (Queue.Count > DefaultTimeoutMs)
            {
                ErrorInformer.AddMessageWithTrace($"DeviceCommunication queue is over 100 long - something might be spamming too much - count {Queue.Count}", System.Environment.StackTrace);
            }
        }

        /// <summary>
        /// so far does not check if 500 length queue is not reached. not sure this is a good idea, or if ill revert to check and avoid it sending too much
        /// </summary>
        public virtual void AddToUniqueReplacementQueue(UniqueReplacementQueueCommand command, Action action)
        {
            // Unlike AddToQueue there is no length cap; only a disconnected device drops the
            // action.
            if (!Device.connected)
                return;

            UniqueReplacementQueue.Enqueue(command, action);
        }

        public void ClearQueue()
        {
            Queue.Clear();
        }

        public void ClearReplacementQueue()
        {
            UniqueReplacementQueue.Clear();
        }

        public int QueueCount()
        {
            return Queue.Count;
        }
        public int ReplacementQueueCount()
        {
            return UniqueReplacementQueue.Count;
        }

        /// <summary>
        /// Sets the flag first and, when turning on, polls every 50 ms until no queued action,
        /// direct send or firmware update is running. It always returns true.
        /// </summary>
        public bool SetSyncing(bool on)
        {
            isSyncing = on;

            if (on)
            {
                while (isSendingFromQueue || isSendingDirect || SoftwareUpdateService.IsUpdatingFirmware)
                {
                    Thread.Sleep(50);
                }
            }
            return true;
        }

        /// <summary>
        /// Round-robin pick: the index advances and wraps to 0, and null entries are removed. With
        /// [host, A, B] and a last index of 2, the index goes to 3, wraps to 0 and picks the host.
        /// </summary>
        private void SetCommunicatorToExecuteFrom()
        {
            lock (hostedDeviceCommunicators)
            {
                while (true)
                {
                    LastHostedDeviceIndex++;
                    if (LastHostedDeviceIndex >= hostedDeviceCommunicators.Count) LastHostedDeviceIndex = 0;
                    if (hostedDeviceCommunicators[LastHostedDeviceIndex] != null)
                    {
                        break;
                    }

                    hostedDeviceCommunicators.RemoveAt(LastHostedDeviceIndex);
                }

                if (hostedDeviceCommunicators.Count != 0)
                {
                    currentCommunicatorToExecuteFrom = hostedDeviceCommunicators[LastHostedDeviceIndex];
                }
            }
        }

        /// <summary>
        /// Fixed priority for the chosen communicator: primary queue, then replacement queue, then
        /// the pending LED action.
        /// </summary>
        private QueueExecutionState CheckExecutionState()
        {
            if (Queue.Count != 0)
                return QueueExecutionState.PrimaryQueue;

            if (UniqueReplacementQueue.Count != 0)
                return QueueExecutionState.ReplacementQueue;

            if (_ledActionSet)
                return QueueExecutionState.SendLedOverride;

            return QueueExecutionState.NoActions;
        }

        /// <summary>
        /// thread for updating/getting information from device
        /// </summary>
        private void ExecuteActions()
        {
            while (true)
            {
                if (disposePending || Device == null)
                    break;

                if (Device?.connected == false || CancellationTokenQueueExecutionThread.IsCancellationRequested)
                    break;

                if (!DebugManager.IsPlaying)
                    return;

                // A hosted communicator's queues are run by its host's worker, so its own stands aside.
                if (isHosted)
                {
                    Thread.Sleep(QueueSleepTime);
                    continue;
                }

                // An exception from a halt read, the specified action or one queued action is logged,
                // and the loop goes on with the next pass, so a single failing command does not kill
                // the worker.
                try
                {
                    // During a halt window the worker keeps calling ReadData every 10 ms instead
                    // of running queued actions.
                    while ((DateTime.Now - dateTimeAtHaltRequest).TotalSeconds < timeToHaltFor)
                    {
                        ReadData();
                        Thread.Sleep(10);
                    }

                    // Direct sends and firmware updates own the device. The worker spins here and
                    // reports itself paused until both end or the communicator is disposed.
                    while ((isSendingDirect || SoftwareUpdateService.IsUpdatingFirmware) && DebugManager.IsPlaying && !disposePending)
                    {
                        ExecutionThreadPaused = true;
                        Thread.Sleep(1);
                    }
                    if (ExecutionThreadPaused)
                        ExecutionThreadPaused = false;

                    // The specified action repeats with no sleep until UnsetExecuteSpecifiedAction
                    // clears the flag, and no queue is served meanwhile.
                    while (_executeSpecifiedAction)
                        _specifiedAction();

                    SetCommunicatorToExecuteFrom();

                    // The state comes from the chosen communicator, and the execute methods below
                    // read that same communicator's queues.
                    QueueExecutionState = currentCommunicatorToExecuteFrom.CheckExecutionState();

                    switch (QueueExecutionState)
                    {
                        case QueueExecutionState.PrimaryQueue:
                            ExecutePrimaryQueueAction();
                            break;
                        case QueueExecutionState.ReplacementQueue:
                            ExecuteFromReplacementQueue();
                            break;
                        case QueueExecutionState.SendLedOverride:
                            //send color only when there is nothing else to do
                            ExecuteLedAction();
                            break;

                        case QueueExecutionState.NoActions:
                            Thread.Sleep(1);
                            break;
                        default:
                            throw new ArgumentOutOfRangeException();
                    }
                }
                catch (Exception e)
                {
                    // Falls back to this communicator if no communicator has been picked yet.
                    ErrorInformer.AddErrorMessage("Error while executing from queue of device " + (currentCommunicatorToExecuteFrom ?? this).Device.GetDeviceName());
                    ErrorInformer.AddException(e);
                }
            }
        }

        /// <summary>
        /// Dequeues from the currently chosen communicator but sets the flag on this one; the
        /// finally block resets it even when the action throws, so SetSyncing and
        /// IsQueueEmptyAndTasksDone are not left waiting.
        /// </summary>
        protected void ExecuteFromReplacementQueue()
        {
            if (disposePending || Device?.connected == false)
                return;

            isSendingFromQueue = true;
            try
            {
                var action = currentCommunicatorToExecuteFrom.UniqueReplacementQueue.Dequeue();
                action?.Invoke();
            }
            finally
            {
                isSendingFromQueue = false;
            }
        }

        protected void ExecutePrimaryQueueAction()
        {
            if (disposePending || Device?.connected == false)
                return;

            isSendingFromQueue = true;
            try
            {
                // If the queue was cleared after the state check, TryDequeue yields null and the
                // null-conditional call skips it.
                currentCommunicatorToExecuteFrom.Queue.TryDequeue(out var action);
                action?.Invoke();
            }
            finally
            {
                isSendingFromQueue = false;
            }
        }

        /// <summary>
        /// Reads and writes the chosen communicator's LED fields, so a hosted device's LED action
        /// runs on the host's worker.
        /// </summary>
        private void ExecuteLedAction()
        {
            // With clearLedActionSet true (the default), the LED action runs once per SendAllLeds
            // call. With false it stays set and repeats whenever the queues are idle. The flag is
            // cleared before the run, so a SendAllLeds during the run is not lost.
            currentCommunicatorToExecuteFrom._ledActionSet = !currentCommunicatorToExecuteFrom._clearLedActionSet;
            currentCommunicatorToExecuteFrom._ledAction();
        }

        /// <summary>
        /// Looks only at this communicator's own queues and tasks, not at hosted ones. A null task
        /// counts as done, but a faulted or cancelled task counts as not done.
        /// </summary>
        public virtual bool IsQueueEmptyAndTasksDone()
        {
            if (isSendingFromQueue || Queue.Count != 0 || UniqueReplacementQueue.Count != 0)
                return false;
            
            var sendAndReceiveTaskStatus = sendAndReceiveTask?.Status;
            var sendTaskStatus = sendTask?.Status;
            var readTaskStatus = readTask?.Status;

            if ((sendTask != null && sendTaskStatus != TaskStatus.RanToCompletion) || 
                (sendAndReceiveTask != null && sendAndReceiveTaskStatus != TaskStatus.RanToCompletion) ||
                (readTask != null && readTaskStatus != TaskStatus.RanToCompletion))
            {
                return false;
            }

            return true;
        }

        public virtual void SendAllLeds(Action action)
        {
            _ledAction = action;
            _ledActionSet = true;
        }

        public virtual void SetExecuteSpecifiedAction(Action action)
        {
            _specifiedAction = action;
            _executeSpecifiedAction = true;
        }

        public virtual void UnsetExecuteSpecifiedAction()
        {
            _executeSpecifiedAction = false;
        }

        /// <summary>
        /// Polls every 1 ms. It also returns when the device disconnects or play stops, so it can
        /// return with work still queued.
        /// </summary>
        public virtual void WaitForQueueToEmptyAndTasksToFinish()
        {
            while (!IsQueueEmptyAndTasksDone() && Device.connected && DebugManager.IsPlaying)
            {
                Thread.Sleep(1);
            }
        }

        /// <summary>
        /// Pauses the thread (usually the querry/update thread) for a amount of time. avoid big values, longer than 60 seconds for gt4 wheels, for example, will cause me trouble
        /// </summary>
        /// <param name="timeInSeconds"></param>
        public virtual void HaltQueueExecutionForTime(float timeInSeconds)
        {
            // Takes effect at the worker's next pass and does not interrupt an action already
            // running; a new call restarts the window from now.
            dateTimeAtHaltRequest = DateTime.Now;
            timeToHaltFor = timeInSeconds;
        }

        /// <summary>
        /// Turns 0 into 1 so that at least one attempt is made; any other value, such as 3, passes
        /// through unchanged.
        /// </summary>
        protected uint SetRetries(uint retries)
        {
            return retries == 0 ? 1 : retries;
        }

        public void Dispose()
        {
            Dispose(true);
            System.GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Calling it again is a no-op. disposePending is set first so that the worker's loop and
        /// CreateGamepadCollectionThread stop taking new work. Each gamepad thread gets 15 ms to
        /// join, the queues and LED action are cleared, and the worker is cancelled and given 1200
        /// ms. CloseDeviceHandles runs even when disposing is false.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposed)
                return;

            if (disposing)
            {
                disposePending = true;

                lock (_gamepadCollectionThreadsList)
                {
                    foreach (var gamepadThread in _gamepadCollectionThreadsList)
                    {
                        gamepadThread.Join(15);
                        if (gamepadThread.IsAlive)
                        {
                            gamepadThread.Abort();
                            ErrorInformer.AddErrorMessage("DeviceCommunicator disposal - wait for gamepad thread join took too long - ABORTING");
                        }
                    }
                }

                Queue.Clear();
                UniqueReplacementQueue.Clear();
                _ledActionSet = false;
                _ledAction = null;

                // Cancelling before the join lets a worker that is between passes see the token
                // and leave its loop.
                CancellationTokenSourceQueueExecutionThread.Cancel();

                thread.Join(20 * 60);
                if (thread.IsAlive)
                {
                    thread.Abort();
                    ErrorInformer.AddErrorMessage("DeviceCommunicator disposal - wait for thread join took too long - ABORTING");
                }

                // disposed is set only after the device handles are closed.
                disposePending = false;
            }
            
            CloseDeviceHandles();

            disposed = true;
        }

        /// <summary>
        /// Refused while disconnected or disposing. Each thread is kept in the list so Dispose can
        /// join it; entries are never removed here.
        /// </summary>
        public virtual void CreateGamepadCollectionThread(Action gamepadAction, int gamepadId)
        {
            if (!Device.connected || disposePending)
                return;
            var t = new Thread((a) =>
            {
                gamepadAction.Invoke();
            });

            lock (_gamepadCollectionThreadsList)
                _gamepadCollectionThreadsList.Add(t);

            t.Start();
        }

        /// <summary>
        /// The halt loop in ExecuteActions polls this method.
        /// </summary>
        public abstract byte[] ReadData();
        public abstract byte[] ReadDataWithRetries(int retries = 0, int timeout = DefaultTimeoutMs);

        /// <summary>
        /// The expected report id, the retry count and the timeout are passed to the subclass;
        /// DefaultTimeoutMs is the default timeout.
        /// </summary>
        public abstract byte[] ReadDataWithLoopAndRetries<T>(T expectedIncomingReportId, int retries = 0,
            int gamepadId = 0, int timeout = DefaultTimeoutMs) where T : Enum;

        public abstract byte[] ReadDataWithLoopAndRetries(uint expectedIncomingReportId = UInt32.MaxValue, int retries = 0, int gamepadId = 0, int timeout = DefaultTimeoutMs);

        /// <summary>
        /// This overload takes a predicate over CommunicationThread instead of an expected report
        /// id.
        /// </summary>
        public abstract byte[] ReadDataWithLoopAndRetries(Func<CommunicationThread, bool> validationFunc,
            uint retries = 0, int gamepadId = 0, int timeout = DefaultTimeoutMs);

        /// <summary>
        /// Transport writes implemented by subclasses; this class only provides SetRetries for
        /// them.
        /// </summary>
        public abstract bool SendDataNoRead(byte[] outBytes, uint retries = 0);

        public abstract bool SendDataNoRead(byte[] outBytes, int timeout, uint retries);
        public abstract byte[] SendDataWithReturn<T>(byte[] outBytes, T expectedIncomingReportId, uint retries = 5, int timeout = DefaultTimeoutMs) where T : Enum;

        public abstract byte[] SendDataWithReturn(byte[] outBytes, uint expectedIncomingReportId = UInt32.MaxValue, uint retries = 5, int timeout = DefaultTimeoutMs);

        public abstract byte[] SendDataWithReturn(byte[] outBytes, Func<CommunicationThread, bool> validationFunc, uint retries = 5, int timeout = DefaultTimeoutMs);

        /// <summary>
        /// Called once from Dispose after the worker has been stopped.
        /// </summary>
        protected abstract void CloseDeviceHandles();
    }
}
