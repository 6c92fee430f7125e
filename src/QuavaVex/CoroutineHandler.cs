/*
 * Lets any thread ask for a Unity coroutine to be started. StartCoroutineExternal only enqueues
 * the routine in a static concurrent queue. The next Update of an active CoroutineHandler on the
 * main thread then drains the queue and starts each routine. With no active instance, queued
 * routines are never started.
 */
using System.Collections;
using System.Collections.Concurrent;
using UnityEngine;

namespace QuavaVex
{
    public class CoroutineHandler : MonoBehaviour
    {
        private static readonly ConcurrentQueue<IEnumerator> QueuedRoutines = new ConcurrentQueue<IEnumerator>();

        public static void StartCoroutineExternal(IEnumerator routine)
        {
            QueuedRoutines.Enqueue(routine);
        }

        private void Update()
        {
            while (QueuedRoutines.TryDequeue(out var routine))
            {
                StartCoroutine(routine);
            }
        }
    }
}
