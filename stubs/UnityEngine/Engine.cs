// Stand-in for Unity's player loop, Time, Application, Debug and SceneManager. One frame loop on
// one thread: each frame advances a virtual clock, runs Update on the active behaviours, completes
// the waits that are due and resumes the continuations queued for the main thread, then carries
// out the deferred Destroy calls. Nothing sleeps.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    public static class EngineLoop
    {
        /// <summary>
        /// Virtual seconds that one frame lasts.
        /// </summary>
        public const double FrameSeconds = 0.05;

        internal static readonly List<GameObject> AllObjects = new List<GameObject>();
        internal static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
        private static readonly List<Object> PendingDestroys = new List<Object>();
        private static readonly List<(double due, long seq, Action action)> Timers = new List<(double, long, Action)>();
        private static List<Action> _nextFrame = new List<Action>();
        private static readonly Dictionary<(Type, string), MethodInfo> MessageCache = new Dictionary<(Type, string), MethodInfo>();
        private static readonly MainThreadContext Context = new MainThreadContext();
        private static long _timerSeq;

        public static double Now { get; private set; }

        /// <summary>
        /// True while a wait, a next-frame call or a continuation is still to run.
        /// </summary>
        public static bool HasPendingWork => Timers.Count > 0 || _nextFrame.Count > 0 || Context.HasWork;

        /// <summary>
        /// Makes the calling thread the main thread: continuations of awaited waits come back to
        /// it through the frame loop.
        /// </summary>
        public static void Install()
        {
            SynchronizationContext.SetSynchronizationContext(Context);
        }

        /// <summary>
        /// Virtual seconds between one game session and the next.
        /// </summary>
        private const double SessionGapSeconds = 3600;

        /// <summary>
        /// Destroys every object and drops every pending wait, as closing the game does; the next
        /// session starts an hour later on the same clock, so nothing timed carries over.
        /// </summary>
        public static void Reset()
        {
            Install();
            Now += SessionGapSeconds;
            foreach (GameObject go in AllObjects.ToArray())
            {
                if (go.transform.parent == null)
                {
                    Object.DestroyNow(go);
                }
            }

            AllObjects.Clear();
            Behaviours.Clear();
            PendingDestroys.Clear();
            Timers.Clear();
            _nextFrame.Clear();
            Context.Clear();
        }

        public static void Step()
        {
            Install();
            Now += FrameSeconds;

            foreach (MonoBehaviour mb in Behaviours.ToArray())
            {
                if (!mb.destroyed && mb.isActiveAndEnabled)
                {
                    Invoke(mb, "Update");
                }
            }

            List<Action> frameActions = _nextFrame;
            _nextFrame = new List<Action>();
            foreach (Action action in frameActions)
            {
                action();
            }

            Timers.Sort((a, b) => a.due != b.due ? a.due.CompareTo(b.due) : a.seq.CompareTo(b.seq));
            while (Timers.Count > 0 && Timers[0].due <= Now + 1e-9)
            {
                Action action = Timers[0].action;
                Timers.RemoveAt(0);
                action();
                Context.Drain();
            }

            Context.Drain();

            foreach (Object obj in PendingDestroys.ToArray())
            {
                Object.DestroyNow(obj);
            }

            PendingDestroys.Clear();
        }

        public static void RunFrames(int frames)
        {
            for (int i = 0; i < frames; i++)
            {
                Step();
            }
        }

        public static void RunSeconds(double seconds)
        {
            double end = Now + seconds - 1e-9;
            while (Now < end)
            {
                Step();
            }
        }

        /// <summary>
        /// Steps until the condition holds or the virtual time runs out; returns the condition.
        /// </summary>
        public static bool RunUntil(Func<bool> condition, double maxSeconds)
        {
            double end = Now + maxSeconds;
            while (!condition())
            {
                if (Now >= end)
                {
                    return false;
                }

                Step();
            }

            return true;
        }

        public static void After(double seconds, Action action)
        {
            Timers.Add((Now + seconds, _timerSeq++, action));
        }

        public static void NextFrame(Action action)
        {
            _nextFrame.Add(action);
        }

        internal static void ScheduleDestroy(Object obj)
        {
            PendingDestroys.Add(obj);
        }

        internal static void Invoke(MonoBehaviour target, string message)
        {
            MethodInfo method = FindMessage(target.GetType(), message);
            if (method == null)
            {
                return;
            }

            try
            {
                method.Invoke(target, null);
            }
            catch (TargetInvocationException ex)
            {
                Debug.LogException(ex.InnerException);
            }
        }

        /// <summary>
        /// Sends a message to every awake behaviour on the object and below it.
        /// </summary>
        internal static void Broadcast(GameObject root, string message)
        {
            if (root == null)
            {
                return;
            }

            foreach (MonoBehaviour mb in root.GetComponentsInChildren<MonoBehaviour>(false))
            {
                if (mb.awoken && mb.enabled)
                {
                    Invoke(mb, message);
                }
            }
        }

        private static MethodInfo FindMessage(Type type, string message)
        {
            if (MessageCache.TryGetValue((type, message), out MethodInfo cached))
            {
                return cached;
            }

            MethodInfo found = null;
            for (Type t = type; t != null && found == null; t = t.BaseType)
            {
                found = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            }

            MessageCache[(type, message)] = found;
            return found;
        }

        /// <summary>
        /// Continuations posted from awaited waits run on the main thread when the loop drains.
        /// </summary>
        private sealed class MainThreadContext : SynchronizationContext
        {
            private readonly Queue<(SendOrPostCallback, object)> _queue = new Queue<(SendOrPostCallback, object)>();

            public override void Post(SendOrPostCallback d, object state)
            {
                lock (_queue)
                {
                    _queue.Enqueue((d, state));
                }
            }

            public override void Send(SendOrPostCallback d, object state)
            {
                d(state);
            }

            internal void Drain()
            {
                while (true)
                {
                    (SendOrPostCallback callback, object state) item;
                    lock (_queue)
                    {
                        if (_queue.Count == 0)
                        {
                            return;
                        }

                        item = _queue.Dequeue();
                    }

                    item.callback(item.state);
                }
            }

            internal bool HasWork
            {
                get
                {
                    lock (_queue)
                    {
                        return _queue.Count > 0;
                    }
                }
            }

            internal void Clear()
            {
                lock (_queue)
                {
                    _queue.Clear();
                }
            }
        }
    }

    public static class Time
    {
        public static float timeScale = 1f;

        public static double realtimeSinceStartupAsDouble => EngineLoop.Now;

    }

    public static class Application
    {
        public static string version = "1.0.0";
    }

    /// <summary>
    /// Unity's log goes to the same place as the mod loader's, as it does under BepInEx.
    /// </summary>
    public static class Debug
    {
        public static void Log(object message)
        {
            BepInEx.Logging.Logger.Write("Info", "Unity Log", message?.ToString());
        }

        public static void LogException(Exception exception)
        {
            BepInEx.Logging.Logger.Write("Error", "Unity Log", exception?.ToString());
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode
    {
        Single,
        Additive
    }

    public readonly struct Scene
    {
        internal Scene(int handle)
        {
            this.handle = handle;
        }

        public int handle { get; }

        public string name => SceneManager.NameOf(handle);
    }

    /// <summary>
    /// Scenes are built by code that the host registers under the scene's name. Loading one
    /// destroys the objects of the scene before it, except those kept with DontDestroyOnLoad.
    /// </summary>
    public static class SceneManager
    {
        private static readonly Dictionary<string, Action> Builders = new Dictionary<string, Action>();
        private static readonly Dictionary<int, string> Names = new Dictionary<int, string>();
        private static int _nextHandle = 1;

        public static event Action<Scene, LoadSceneMode> sceneLoaded;

        internal static int ActiveHandle { get; private set; }

        public static Scene GetActiveScene() => new Scene(ActiveHandle);

        public static void RegisterScene(string sceneName, Action build)
        {
            Builders[sceneName] = build;
        }

        public static void LoadScene(string sceneName)
        {
            foreach (GameObject go in EngineLoop.AllObjects.ToArray())
            {
                if (go.transform.parent == null && go.sceneHandle == ActiveHandle)
                {
                    Object.DestroyNow(go);
                }
            }

            ActiveHandle = _nextHandle++;
            Names[ActiveHandle] = sceneName;
            if (Builders.TryGetValue(sceneName, out Action build))
            {
                build();
            }

            sceneLoaded?.Invoke(new Scene(ActiveHandle), LoadSceneMode.Single);
        }

        internal static string NameOf(int handle)
        {
            return Names.TryGetValue(handle, out string n) ? n : string.Empty;
        }
    }
}
