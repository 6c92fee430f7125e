/*
 * Shows confirmation dialogs and timed notifications that may be requested from any thread. The
 * static methods only enqueue work under QueueLock. Update, running on the main thread, takes that
 * lock and moves one dialog and one notification at a time onto the UI. A dialog stays visible
 * until its confirm button is clicked, which completes the Task handed to the caller. A
 * notification stays visible until its duration passes, or until a showImmediately request
 * replaces it.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using ServicesAndManagers;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace QuavaVex.MenuHandling.DialogBoxes
{
    public class DialogBoxHandler : SingletonMonoBehaviour<DialogBoxHandler>
    {
        [SerializeField] private GameObject dialogRoot;
        [SerializeField] private TMP_Text dialogTitle;
        [SerializeField] private TMP_Text dialogMessage;
        [SerializeField] private Button confirmButton;
        [SerializeField] private GameObject notificationRoot;
        [SerializeField] private TMP_Text notificationText;

        /// <summary>
        /// One queued dialog. Completion is resolved with true only by the confirm button.
        /// </summary>
        private class Dialog
        {
            public string Title;
            public string Message;
            public TaskCompletionSource<bool> Completion;
        }

        private class Notification
        {
            public string Message;
            public float DurationSeconds;
        }

        // Calls come from device workers and download callbacks; Update shows what was queued.
        private static readonly object QueueLock = new object();
        /// <summary>
        /// The queues and the replace flag are static and shared, so enqueuing works before any
        /// instance exists. Instance fields hold what is currently displayed.
        /// </summary>
        private static readonly Queue<Dialog> Dialogs = new Queue<Dialog>();
        private static readonly Queue<Notification> Notifications = new Queue<Notification>();
        /// <summary>
        /// Set by a showImmediately request and consumed, then always cleared, by the next Update.
        /// </summary>
        private static bool _replaceCurrentNotification;

        private Dialog _currentDialog;
        private Notification _currentNotification;
        /// <summary>
        /// Time.time at which the current notification expires.
        /// </summary>
        private float _notificationEndTime;

        public static Task SpawnConfirmationDialogAsync(string title, string message)
        {
            // RunContinuationsAsynchronously keeps code that awaits the task from running inline
            // inside OnConfirmClicked on the UI click.
            var dialog = new Dialog
            {
                Title = title,
                Message = message,
                Completion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously)
            };
            lock (QueueLock)
            {
                Dialogs.Enqueue(dialog);
            }
            // The returned task completes only when this dialog is confirmed. Dialogs waiting
            // behind it wait their turn in queue order.
            return dialog.Completion.Task;
        }

        /// <summary>
        /// The error and success variants forward unchanged to the same queue and show no
        /// difference here.
        /// </summary>
        public static void AddToNotificationQueueError(string message, float durationSeconds, bool showImmediately)
        {
            AddToNotificationQueue(message, durationSeconds, showImmediately);
        }

        public static void AddToNotificationQueueSuccess(string message, float durationSeconds, bool showImmediately)
        {
            AddToNotificationQueue(message, durationSeconds, showImmediately);
        }

        private static void AddToNotificationQueue(string message, float durationSeconds, bool showImmediately)
        {
            lock (QueueLock)
            {
                // Pending notifications are dropped and the shown one is replaced. For example,
                // with A on screen and B and C queued, adding D immediately clears B and C, and
                // the next Update shows D.
                if (showImmediately)
                {
                    Notifications.Clear();
                    _replaceCurrentNotification = true;
                }
                Notifications.Enqueue(new Notification { Message = message, DurationSeconds = durationSeconds });
            }
        }

        private void Awake()
        {
            // Clicks reach OnConfirmClicked from here. This runs once per instance.
            confirmButton.onClick.AddListener(OnConfirmClicked);
        }

        private void OnConfirmClicked()
        {
            // A click with no dialog showing is ignored.
            if (_currentDialog == null)
            {
                return;
            }
            // The current dialog is cleared before its task completes. The next Update can then
            // show the next queued dialog even if a continuation queues another.
            var dialog = _currentDialog;
            _currentDialog = null;
            dialogRoot.SetActive(false);
            dialog.Completion.TrySetResult(true);
        }

        private void Update()
        {
            lock (QueueLock)
            {
                // A new dialog is taken only when none is showing, so only one dialog is ever
                // visible.
                if (_currentDialog == null && Dialogs.Count > 0)
                {
                    _currentDialog = Dialogs.Dequeue();
                    dialogTitle.text = _currentDialog.Title;
                    dialogMessage.text = _currentDialog.Message;
                    dialogRoot.SetActive(true);
                }

                // The current notification ends when it is replaced or when its time is up.
                if (_currentNotification != null && (_replaceCurrentNotification || Time.time >= _notificationEndTime))
                {
                    _currentNotification = null;
                }
                _replaceCurrentNotification = false;

                // A new notification is taken only once the slot is empty. For example, at
                // Time.time 10 with a duration of 3, it expires on the first Update at or after
                // 13.
                if (_currentNotification == null)
                {
                    if (Notifications.Count > 0)
                    {
                        _currentNotification = Notifications.Dequeue();
                        _notificationEndTime = Time.time + _currentNotification.DurationSeconds;
                        notificationText.text = _currentNotification.Message;
                    }
                    // This hides the notification panel when the slot is empty and the queue has
                    // nothing left.
                    notificationRoot.SetActive(_currentNotification != null);
                }
            }
        }
    }
}
