/*
 * Collects log lines from any thread. Each message gets a timestamp and a level, is printed to the
 * console, and stays queued until a consumer drains it with TakeQueuedLines.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;

namespace QuavaVex.Services
{
    public static class ErrorInformer
    {
        /// <summary>
        /// A concurrent queue, so producers on worker threads need no lock. Lines stay until they
        /// are drained.
        /// </summary>
        private static readonly ConcurrentQueue<string> QueuedLines = new ConcurrentQueue<string>();

        public static void AddMessage(string message)
        {
            AddLine("INFO", message, null);
        }

        public static void AddErrorMessage(string message)
        {
            AddLine("ERROR", message, null);
        }

        public static void AddMessageWithTrace(string message, string stackTrace = null)
        {
            AddLine("INFO", message, stackTrace);
        }

        public static void AddErrorWithTrace(string message, string stackTrace = null)
        {
            AddLine("ERROR", message, stackTrace);
        }

        public static void AddException(Exception e)
        {
            AddLine("ERROR", e.GetType().FullName + ": " + e.Message, e.StackTrace);
        }

        public static List<string> TakeQueuedLines()
        {
            // Drains everything present and leaves the queue empty. A line added during the drain
            // may land in this batch or the next one.
            var lines = new List<string>();
            while (QueuedLines.TryDequeue(out var line))
            {
                lines.Add(line);
            }
            return lines;
        }

        private static void AddLine(string level, string message, string stackTrace)
        {
            // Uses local time with the invariant culture, so the format never depends on regional
            // settings. A stack trace, when present, follows after a newline.
            var line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) + " " + level + " " + message;
            if (!string.IsNullOrEmpty(stackTrace))
            {
                line += "\n" + stackTrace;
            }
            Console.WriteLine(line);
            QueuedLines.Enqueue(line);
        }
    }
}
