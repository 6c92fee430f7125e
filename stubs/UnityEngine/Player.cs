// Stands in for the Unity player: scene, frame loop, coroutines, quit, build settings and the renderer (console lines).
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    public enum PlayerExit
    {
        Quit,
        Stopped,
        Timeout
    }

    public static class Player
    {
        internal static readonly object SceneLock = new object();
        private static readonly List<GameObject> scene = new List<GameObject>();
        private static readonly List<Object> pendingDestroy = new List<Object>();
        private static readonly List<Coroutine> coroutines = new List<Coroutine>();
        private static readonly Stopwatch clock = Stopwatch.StartNew();
        private static volatile bool quitRequested;
        private static volatile bool hasQuit;
        private static int frame;
        private static int mainThreadId = Environment.CurrentManagedThreadId;

        public static string Version { get; set; } = "1.0.0";
        public static string DataPath { get; set; } = Path.Combine(AppContext.BaseDirectory, "Player_Data");
        public static bool IsEditor { get; set; }
        public static bool IsFocused { get; set; } = true;
        public static bool IsDebugBuild { get; set; }
        public static string PlayerPrefsPath { get; set; }
        public static bool PrintUi { get; set; } = true;

        public static event Action<string> UiLineWritten;

        public static bool HasQuit => hasQuit;

        public static bool IsMainThread => Environment.CurrentManagedThreadId == mainThreadId;

        public static PlayerExit Run(Func<bool> stopWhen = null, double timeoutSeconds = double.PositiveInfinity)
        {
            Stopwatch watch = Stopwatch.StartNew();
            TimeSpan frameTime = TimeSpan.FromSeconds(1.0 / 60.0);
            while (true)
            {
                TimeSpan frameStart = watch.Elapsed;
                RunFrame();
                if (hasQuit)
                {
                    return PlayerExit.Quit;
                }
                if (stopWhen != null && stopWhen())
                {
                    return PlayerExit.Stopped;
                }
                if (watch.Elapsed.TotalSeconds >= timeoutSeconds)
                {
                    return PlayerExit.Timeout;
                }
                TimeSpan rest = frameStart + frameTime - watch.Elapsed;
                if (rest > TimeSpan.Zero)
                {
                    Thread.Sleep(rest);
                }
            }
        }

        public static void RunFrame()
        {
            if (hasQuit)
            {
                return;
            }
            mainThreadId = Environment.CurrentManagedThreadId;
            frame++;
            float now = (float)clock.Elapsed.TotalSeconds;
            Time.time = now > Time.time ? now : MathF.BitIncrement(Time.time);

            foreach (MonoBehaviour behaviour in LiveBehaviours())
            {
                if (behaviour.awoken && !behaviour.started && behaviour.enabled && IsLive(behaviour))
                {
                    behaviour.started = true;
                    if (Send(behaviour, Messages.For(behaviour.GetType()).start) is IEnumerator routine)
                    {
                        behaviour.StartCoroutine(routine);
                    }
                }
            }
            foreach (MonoBehaviour behaviour in LiveBehaviours())
            {
                if (behaviour.started && behaviour.enabled && IsLive(behaviour))
                {
                    Send(behaviour, Messages.For(behaviour.GetType()).update);
                }
            }

            List<Coroutine> due = CoroutinesWhere(c => (c.wait == CoroutineWait.NextFrame && c.waitFrame < frame)
                                                       || (c.wait == CoroutineWait.Coroutine && c.waitingOn.done));
            foreach (Coroutine coroutine in due)
            {
                if (!coroutine.done)
                {
                    Step(coroutine);
                }
            }
            // Taken once: a routine that yields WaitForEndOfFrame again here waits for the next frame.
            foreach (Coroutine coroutine in CoroutinesWhere(c => c.wait == CoroutineWait.EndOfFrame))
            {
                if (!coroutine.done)
                {
                    Step(coroutine);
                }
            }

            if (quitRequested)
            {
                quitRequested = false;
                ProcessQuit();
            }
            ProcessDestroys();
            lock (coroutines)
            {
                coroutines.RemoveAll(c => c.done);
            }
        }

        public static void SetPaused(bool paused)
        {
            foreach (MonoBehaviour behaviour in LiveBehaviours())
            {
                MethodInfo pause = Messages.For(behaviour.GetType()).pause;
                if (pause != null && IsLive(behaviour))
                {
                    Send(behaviour, pause, paused);
                }
            }
        }

        public static void Reset()
        {
            lock (SceneLock)
            {
                foreach (GameObject gameObject in scene)
                {
                    gameObject.destroyed = true;
                    foreach (Component component in gameObject.components)
                    {
                        component.destroyed = true;
                    }
                }
                scene.Clear();
                pendingDestroy.Clear();
            }
            lock (coroutines)
            {
                foreach (Coroutine coroutine in coroutines)
                {
                    coroutine.done = true;
                }
                coroutines.Clear();
            }
            quitRequested = false;
            hasQuit = false;
            Application.ClearWantsToQuit();
            PlayerPrefs.Clear();
            frame = 0;
            clock.Restart();
            Time.time = 0f;
            mainThreadId = Environment.CurrentManagedThreadId;
        }

        internal static void RequestQuit()
        {
            quitRequested = true;
        }

        internal static void RaiseUiLine(string line)
        {
            UiLineWritten?.Invoke(line);
        }

        internal static void Register(GameObject gameObject)
        {
            lock (SceneLock)
            {
                scene.Add(gameObject);
            }
        }

        internal static T FindObjectOfType<T>() where T : Object
        {
            lock (SceneLock)
            {
                foreach (GameObject gameObject in scene)
                {
                    if (gameObject.IsDead)
                    {
                        continue;
                    }
                    if (gameObject is T match)
                    {
                        return match;
                    }
                    foreach (Component component in gameObject.components)
                    {
                        if (component is T found && !component.IsDead)
                        {
                            return found;
                        }
                    }
                }
            }
            return null;
        }

        internal static void ScheduleDestroy(Object obj)
        {
            lock (SceneLock)
            {
                obj.destroyPending = true;
                pendingDestroy.Add(obj);
            }
        }

        internal static void SendAwake(MonoBehaviour behaviour)
        {
            if (behaviour.awoken)
            {
                return;
            }
            behaviour.awoken = true;
            Send(behaviour, Messages.For(behaviour.GetType()).awake);
        }

        internal static void AwakeComponents(GameObject gameObject)
        {
            List<Component> components;
            lock (SceneLock)
            {
                components = new List<Component>(gameObject.components);
            }
            foreach (Component component in components)
            {
                if (component is MonoBehaviour behaviour && gameObject.activeSelf && !behaviour.Gone)
                {
                    SendAwake(behaviour);
                }
            }
        }

        internal static void StopCoroutines(GameObject gameObject)
        {
            lock (coroutines)
            {
                foreach (Coroutine coroutine in coroutines)
                {
                    if (ReferenceEquals(coroutine.owner.gameObject, gameObject))
                    {
                        coroutine.done = true;
                    }
                }
            }
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            if (routine == null)
            {
                throw new NullReferenceException("routine is null");
            }
            // Only activeSelf is checked, so a behaviour under an inactive parent can still start
            // a coroutine, which Unity refuses with this same error.
            if (!owner.gameObject.activeSelf || owner.IsDead)
            {
                Console.Error.WriteLine("Coroutine couldn't be started because the game object '" + owner.name + "' is inactive!");
                return null;
            }
            Coroutine coroutine = new Coroutine(owner, routine);
            lock (coroutines)
            {
                coroutines.Add(coroutine);
            }
            Step(coroutine);
            return coroutine;
        }

        // Runs the routine (innermost nested enumerator first) until it waits for something or ends.
        private static void Step(Coroutine coroutine)
        {
            if (coroutine.running)
            {
                return;
            }
            coroutine.running = true;
            coroutine.wait = CoroutineWait.None;
            try
            {
                while (!coroutine.done)
                {
                    IEnumerator top = coroutine.stack.Peek();
                    bool moved;
                    try
                    {
                        moved = top.MoveNext();
                    }
                    catch (Exception e)
                    {
                        Debug.LogException(e);
                        coroutine.done = true;
                        break;
                    }
                    if (!moved)
                    {
                        coroutine.stack.Pop();
                        if (coroutine.stack.Count == 0)
                        {
                            coroutine.done = true;
                        }
                        continue;
                    }
                    object yielded = top.Current;
                    if (yielded is WaitForEndOfFrame)
                    {
                        coroutine.wait = CoroutineWait.EndOfFrame;
                        return;
                    }
                    if (yielded is Coroutine other)
                    {
                        if (other.done)
                        {
                            continue;
                        }
                        coroutine.wait = CoroutineWait.Coroutine;
                        coroutine.waitingOn = other;
                        return;
                    }
                    if (yielded is IEnumerator inner)
                    {
                        coroutine.stack.Push(inner);
                        continue;
                    }
                    coroutine.wait = CoroutineWait.NextFrame;
                    coroutine.waitFrame = frame;
                    return;
                }
            }
            finally
            {
                coroutine.running = false;
            }
            foreach (Coroutine waiter in CoroutinesWhere(c => c.wait == CoroutineWait.Coroutine && c.waitingOn == coroutine))
            {
                if (!waiter.done)
                {
                    Step(waiter);
                }
            }
        }

        private static List<Coroutine> CoroutinesWhere(Predicate<Coroutine> match)
        {
            lock (coroutines)
            {
                return coroutines.FindAll(c => !c.done && match(c));
            }
        }

        private static void ProcessQuit()
        {
            if (!Application.InvokeWantsToQuit())
            {
                return;
            }
            foreach (MonoBehaviour behaviour in LiveBehaviours())
            {
                if (IsLive(behaviour))
                {
                    Send(behaviour, Messages.For(behaviour.GetType()).quit);
                }
            }
            hasQuit = true;
        }

        private static void ProcessDestroys()
        {
            lock (SceneLock)
            {
                foreach (Object obj in pendingDestroy)
                {
                    obj.destroyed = true;
                    // Only the object and its own components die, and child GameObjects stay in
                    // the scene, whereas Unity destroys them with their parent.
                    if (obj is GameObject gameObject)
                    {
                        foreach (Component component in gameObject.components)
                        {
                            component.destroyed = true;
                        }
                        scene.Remove(gameObject);
                    }
                    else if (obj is Component component)
                    {
                        component.gameObject.components.Remove(component);
                    }
                }
                pendingDestroy.Clear();
            }
            lock (coroutines)
            {
                foreach (Coroutine coroutine in coroutines)
                {
                    if (coroutine.owner.IsDead)
                    {
                        coroutine.done = true;
                    }
                }
            }
        }

        private static bool IsLive(MonoBehaviour behaviour)
        {
            return !behaviour.Gone && behaviour.gameObject.activeSelf;
        }

        private static List<MonoBehaviour> LiveBehaviours()
        {
            List<MonoBehaviour> live = new List<MonoBehaviour>();
            lock (SceneLock)
            {
                foreach (GameObject gameObject in scene)
                {
                    // Skipping goes by activeSelf alone, so behaviours under an inactive parent
                    // still get Start and Update, unlike Unity, which uses activeInHierarchy.
                    if (!gameObject.activeSelf || gameObject.Gone)
                    {
                        continue;
                    }
                    foreach (Component component in gameObject.components)
                    {
                        if (component is MonoBehaviour behaviour && !behaviour.Gone)
                        {
                            live.Add(behaviour);
                        }
                    }
                }
            }
            return live;
        }

        private static object Send(MonoBehaviour behaviour, MethodInfo method, params object[] args)
        {
            if (method == null)
            {
                return null;
            }
            try
            {
                return method.Invoke(behaviour, args);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException);
            }
            return null;
        }

        private sealed class Messages
        {
            private static readonly ConcurrentDictionary<Type, Messages> cache = new ConcurrentDictionary<Type, Messages>();

            internal readonly MethodInfo awake;
            internal readonly MethodInfo start;
            internal readonly MethodInfo update;
            internal readonly MethodInfo quit;
            internal readonly MethodInfo pause;

            private Messages(Type type)
            {
                // Only these five messages are looked up, so OnEnable, OnDisable, OnDestroy,
                // LateUpdate and FixedUpdate, which Unity also sends, never run here.
                awake = Find(type, "Awake", Type.EmptyTypes);
                start = Find(type, "Start", Type.EmptyTypes);
                update = Find(type, "Update", Type.EmptyTypes);
                quit = Find(type, "OnApplicationQuit", Type.EmptyTypes);
                pause = Find(type, "OnApplicationPause", new[] { typeof(bool) });
            }

            internal static Messages For(Type type)
            {
                return cache.GetOrAdd(type, t => new Messages(t));
            }

            private static MethodInfo Find(Type type, string name, Type[] parameters)
            {
                const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
                for (Type current = type; current != null && current != typeof(MonoBehaviour); current = current.BaseType)
                {
                    MethodInfo method = current.GetMethod(name, flags, null, parameters, null);
                    if (method != null)
                    {
                        return method;
                    }
                }
                return null;
            }
        }
    }

    internal static class UiRenderer
    {
        internal static void Write(Object obj, string what, object value)
        {
            string line = "[ui] " + obj.name + "." + what + " = " + Format(value);
            if (Player.PrintUi)
            {
                Console.WriteLine(line);
            }
            Player.RaiseUiLine(line);
        }

        private static string Format(object value)
        {
            switch (value)
            {
                case bool flag:
                    return flag ? "true" : "false";
                case float number:
                    return Number(number);
                case Vector2 v:
                    return "(" + Number(v.x) + ", " + Number(v.y) + ")";
                case Vector3 v:
                    return "(" + Number(v.x) + ", " + Number(v.y) + ", " + Number(v.z) + ")";
                case string text:
                    return text.Replace("\r", "").Replace("\n", "\\n");
                default:
                    return value?.ToString() ?? "";
            }
        }

        private static string Number(float number)
        {
            return number.ToString("0.###", CultureInfo.InvariantCulture);
        }
    }
}
