// Stands in for Unity's static engine classes: Application, Time, Debug, Mathf, Random, PlayerPrefs.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public static class Application
    {
        public static event Func<bool> wantsToQuit;

        public static bool isEditor => Player.IsEditor;

        /// <summary>
        /// Turns false once a quit has gone through, whereas in a built Unity player isPlaying
        /// stays true.
        /// </summary>
        public static bool isPlaying => !Player.HasQuit;

        public static bool isFocused => Player.IsFocused;

        public static string version => Player.Version;

        public static string dataPath => Player.DataPath;

        public static void Quit()
        {
            // A quit goes ahead even when isEditor is true, though Unity ignores Application.Quit
            // in the Editor.
            Player.RequestQuit();
        }

        internal static bool InvokeWantsToQuit()
        {
            Func<bool> handlers = wantsToQuit;
            if (handlers == null)
            {
                return true;
            }
            foreach (Func<bool> handler in handlers.GetInvocationList())
            {
                try
                {
                    if (!handler())
                    {
                        return false;
                    }
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
            return true;
        }

        internal static void ClearWantsToQuit()
        {
            wantsToQuit = null;
        }
    }

    public static class Time
    {
        /// <summary>
        /// Set once per RunFrame from a real-time clock and always rising, with no timeScale, which
        /// scales Unity's Time.time.
        /// </summary>
        public static float time { get; internal set; }
    }

    public static class Debug
    {
        /// <summary>
        /// Follows IsDebugBuild alone, while Unity's isDebugBuild is always true in the Editor.
        /// </summary>
        public static bool isDebugBuild => Player.IsDebugBuild;

        public static void LogException(Exception exception)
        {
            Console.Error.WriteLine(exception);
        }
    }

    public static class Mathf
    {
        public static float Max(float a, float b)
        {
            return a > b ? a : b;
        }

        public static float Min(float a, float b)
        {
            return a < b ? a : b;
        }

        public static float Clamp(float value, float min, float max)
        {
            if (value < min)
            {
                value = min;
            }
            else if (value > max)
            {
                value = max;
            }
            return value;
        }
    }

    public static class Random
    {
        public static int Range(int minInclusive, int maxExclusive)
        {
            if (maxExclusive <= minInclusive)
            {
                return minInclusive;
            }
            // Draws from System.Random.Shared, which nothing here seeds as Unity's
            // Random.InitState does.
            return System.Random.Shared.Next(minInclusive, maxExclusive);
        }
    }

    public static class PlayerPrefs
    {
        private static readonly Dictionary<string, int> values = new Dictionary<string, int>();
        private static bool loaded;

        public static int GetInt(string key, int defaultValue)
        {
            lock (values)
            {
                Load();
                return values.TryGetValue(key, out int value) ? value : defaultValue;
            }
        }

        public static void SetInt(string key, int value)
        {
            lock (values)
            {
                Load();
                values[key] = value;
            }
        }

        /// <summary>
        /// Only this call writes the file, and it writes nothing when PlayerPrefsPath is null;
        /// Unity also saves PlayerPrefs by itself on quit.
        /// </summary>
        public static void Save()
        {
            lock (values)
            {
                Load();
                string path = Player.PlayerPrefsPath;
                if (path == null)
                {
                    return;
                }
                string folder = Path.GetDirectoryName(Path.GetFullPath(path));
                Directory.CreateDirectory(folder);
                File.WriteAllLines(path, values.Select(pair => pair.Key + "=" + pair.Value.ToString(CultureInfo.InvariantCulture)));
            }
        }

        internal static void Clear()
        {
            lock (values)
            {
                values.Clear();
                loaded = false;
            }
        }

        private static void Load()
        {
            if (loaded)
            {
                return;
            }
            loaded = true;
            string path = Player.PlayerPrefsPath;
            if (path == null || !File.Exists(path))
            {
                return;
            }
            foreach (string line in File.ReadAllLines(path))
            {
                int split = line.LastIndexOf('=');
                if (split > 0 && int.TryParse(line.Substring(split + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out int value))
                {
                    values[line.Substring(0, split)] = value;
                }
            }
        }
    }
}
