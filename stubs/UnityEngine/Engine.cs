// Stand-in for the Unity engine (not Unity's code): the player loop. Not a Unity API: the host
// (player/) registers the scenes, starts the engine, runs one frame per RunFrame call, passes key
// presses and quits. Scripts' messages (Awake, OnEnable, Start, Update, OnDisable, OnDestroy,
// OnApplicationQuit) are called by name, as Unity does.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class Engine
    {
        const string k_DontDestroyOnLoad = "DontDestroyOnLoad";

        static readonly Dictionary<string, Action> s_Builders = new Dictionary<string, Action>();
        static readonly List<GameObject> s_Objects = new List<GameObject>();
        static readonly List<string> s_Scenes = new List<string>();
        static readonly List<Coroutine> s_Coroutines = new List<Coroutine>();
        static readonly List<(string name, LoadSceneMode mode, bool unload, AsyncOperation operation)> s_SceneQueue =
            new List<(string, LoadSceneMode, bool, AsyncOperation)>();
        static readonly HashSet<KeyCode> s_Pressed = new HashSet<KeyCode>();
        static readonly HashSet<KeyCode> s_Down = new HashSet<KeyCode>();
        static readonly Stopwatch s_Clock = new Stopwatch();
        static MainThreadContext s_Context = new MainThreadContext();
        static string s_Building;
        static List<Component> s_Deferred;
        static int s_Frame;

        internal static double Now => s_Clock.Elapsed.TotalSeconds;

        public static void RegisterScene(string name, Action build) => s_Builders[name] = build;

        /// <summary>
        /// Starts the engine afresh, with the log and PlayerPrefs in persistentDataPath, and loads
        /// the first scene. What an earlier start's awaits post no longer runs.
        /// </summary>
        public static void Start(string firstScene, string persistentDataPath, string version)
        {
            s_Objects.Clear();
            s_Scenes.Clear();
            s_Coroutines.Clear();
            s_SceneQueue.Clear();
            s_Context = new MainThreadContext();
            Directory.CreateDirectory(persistentDataPath);
            Application.persistentDataPath = persistentDataPath;
            Application.version = version;
            Application.isPlaying = true;
            PlayerPrefs.Reset();
            Debug.OpenLog();
            s_Clock.Restart();
            SynchronizationContext.SetSynchronizationContext(s_Context);
            LoadScene(firstScene, LoadSceneMode.Single);
        }

        public static void RunFrame()
        {
            SynchronizationContext.SetSynchronizationContext(s_Context);
            s_Frame++;
            lock (s_Pressed)
            {
                s_Down.Clear();
                s_Down.UnionWith(s_Pressed);
                s_Pressed.Clear();
            }

            var queue = s_SceneQueue.ToArray();
            s_SceneQueue.Clear();
            foreach (var (name, mode, unload, operation) in queue)
            {
                if (unload)
                {
                    UnloadScene(name);
                }
                else
                {
                    LoadScene(name, mode);
                }
                operation.isDone = true;
            }

            var behaviours = LiveBehaviours().ToArray();
            foreach (var behaviour in behaviours.Where(b => !b.started))
            {
                behaviour.started = true;
                Send(behaviour, "Start");
            }
            foreach (var behaviour in behaviours.Where(b => b.started && IsLive(b)))
            {
                Send(behaviour, "Update");
            }

            s_Context.Run();

            foreach (var coroutine in s_Coroutines.ToArray())
            {
                // A coroutine is dropped only when it is stopped or its owner is destroyed, so one
                // whose object is deactivated keeps running. Unity stops every coroutine of a
                // deactivated object.
                if (coroutine.stopped || coroutine.owner.destroyed)
                {
                    s_Coroutines.Remove(coroutine);
                }
                else if (coroutine.ready() && !Step(coroutine))
                {
                    s_Coroutines.Remove(coroutine);
                }
            }
        }

        /// <summary>
        /// Presses a key: Input.GetKeyDown sees it in the next frame.
        /// </summary>
        public static void PressKey(KeyCode key)
        {
            lock (s_Pressed)
            {
                s_Pressed.Add(key);
            }
        }

        public static void Quit()
        {
            foreach (var behaviour in LiveBehaviours().ToArray())
            {
                Send(behaviour, "OnApplicationQuit");
            }
            foreach (var gameObject in Objects())
            {
                Destroy(gameObject);
            }
            s_Coroutines.Clear();
            s_Context.Clear();
            Application.isPlaying = false;
            Debug.CloseLog();
        }

        internal static bool IsKeyDown(KeyCode key) => s_Down.Contains(key);

        /// <summary>
        /// The objects of the loaded scenes, active or not.
        /// </summary>
        public static GameObject[] Objects() => s_Objects.Where(o => !o.destroyed).ToArray();

        internal static IEnumerable<Component> LiveComponents() =>
            Objects().Where(o => o.active).SelectMany(o => o.components.ToArray())
                .Where(c => !c.destroyed && (!(c is MonoBehaviour b) || b.awoken));

        static IEnumerable<MonoBehaviour> LiveBehaviours() => LiveComponents().OfType<MonoBehaviour>().Where(IsLive);

        static bool IsLive(MonoBehaviour b) => !b.destroyed && b.awoken && b.enabled && b.gameObject.active;

        internal static void Register(GameObject gameObject)
        {
            gameObject.scene = s_Building ?? s_Scenes.FirstOrDefault() ?? string.Empty;
            s_Objects.Add(gameObject);
        }

        /// <summary>
        /// Runs Awake (once) and OnEnable for a component whose object is active. While a scene is
        /// being built this waits until the scene has set all its fields, as a loaded scene does.
        /// </summary>
        internal static void Wake(Component component)
        {
            if (!(component is MonoBehaviour behaviour) || !component.gameObject.active || component.destroyed)
            {
                return;
            }
            if (s_Deferred != null)
            {
                if (!s_Deferred.Contains(component))
                {
                    s_Deferred.Add(component);
                }
                return;
            }
            if (!behaviour.awoken)
            {
                behaviour.awoken = true;
                Send(behaviour, "Awake");
            }
            if (behaviour.enabled && !behaviour.destroyed)
            {
                Send(behaviour, "OnEnable");
            }
        }

        /// <summary>
        /// Objects and components are destroyed during this call, with OnDisable and OnDestroy sent
        /// at once. Unity delays destruction to the end of the current frame.
        /// </summary>
        internal static void Destroy(Object obj)
        {
            if (obj is GameObject gameObject)
            {
                if (gameObject.destroyed)
                {
                    return;
                }
                foreach (var component in gameObject.components.ToArray())
                {
                    Destroy(component);
                }
                gameObject.destroyed = true;
                s_Objects.Remove(gameObject);
            }
            else if (obj is Component component && !component.destroyed)
            {
                if (component is MonoBehaviour behaviour && behaviour.awoken)
                {
                    if (behaviour.enabled && behaviour.gameObject.active)
                    {
                        Send(behaviour, "OnDisable");
                    }
                    Send(behaviour, "OnDestroy");
                }
                component.destroyed = true;
            }
            else if (obj != null)
            {
                obj.destroyed = true;
            }
        }

        internal static void DontDestroyOnLoad(Object target)
        {
            var gameObject = target as GameObject ?? (target as Component)?.gameObject;
            if (gameObject != null)
            {
                gameObject.scene = k_DontDestroyOnLoad;
            }
        }

        internal static AsyncOperation QueueScene(string name, LoadSceneMode mode, bool unload)
        {
            var operation = new AsyncOperation();
            s_SceneQueue.Add((name, mode, unload, operation));
            return operation;
        }

        static void LoadScene(string name, LoadSceneMode mode)
        {
            if (!s_Builders.TryGetValue(name, out var build))
            {
                Debug.LogError($"Scene '{name}' couldn't be loaded because it has not been added to the build settings.");
                return;
            }
            if (mode == LoadSceneMode.Single)
            {
                foreach (var gameObject in Objects().Where(o => o.scene != k_DontDestroyOnLoad))
                {
                    Destroy(gameObject);
                }
                s_Scenes.Clear();
            }
            s_Scenes.Add(name);
            s_Building = name;
            s_Deferred = new List<Component>();
            try
            {
                build();
            }
            finally
            {
                var deferred = s_Deferred;
                s_Deferred = null;
                s_Building = null;
                deferred.ForEach(Wake);
            }
        }

        static void UnloadScene(string name)
        {
            foreach (var gameObject in Objects().Where(o => o.scene == name))
            {
                Destroy(gameObject);
            }
            s_Scenes.Remove(name);
        }

        static readonly ConcurrentDictionary<(Type, string), MethodInfo> s_Methods = new ConcurrentDictionary<(Type, string), MethodInfo>();

        internal static void Send(MonoBehaviour behaviour, string message)
        {
            var method = s_Methods.GetOrAdd((behaviour.GetType(), message), key =>
            {
                for (var type = key.Item1; type != null && type != typeof(MonoBehaviour); type = type.BaseType)
                {
                    var found = type.GetMethod(key.Item2, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                    if (found != null)
                    {
                        return found;
                    }
                }
                return null;
            });
            if (method == null)
            {
                return;
            }
            try
            {
                if (method.Invoke(behaviour, null) is IEnumerator routine)
                {
                    StartCoroutine(behaviour, routine);
                }
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException);
            }
        }

        /// <summary>
        /// The routine runs to its first yield during this call, as in Unity. It also starts when
        /// the owner's object is inactive, whereas Unity logs an error and does not start it.
        /// </summary>
        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var coroutine = new Coroutine { owner = owner, routine = routine };
            if (Step(coroutine))
            {
                s_Coroutines.Add(coroutine);
            }
            return coroutine;
        }

        /// <summary>
        /// Runs a coroutine to its next yield and works out when it may go on. A yield object is
        /// read at the yield, so one that is reused still waits its full time.
        /// </summary>
        static bool Step(Coroutine coroutine)
        {
            try
            {
                if (!coroutine.routine.MoveNext())
                {
                    return false;
                }
            }
            catch (Exception e)
            {
                Debug.LogException(e);
                return false;
            }
            int frame = s_Frame;
            switch (coroutine.routine.Current)
            {
                case WaitForSeconds wait:
                    // Both this case and the realtime case measure real elapsed time. In Unity,
                    // WaitForSeconds counts scaled game time.
                    double until = Now + wait.seconds;
                    coroutine.ready = () => Now >= until;
                    break;
                case WaitForSecondsRealtime wait:
                    double untilRealtime = Now + wait.seconds;
                    coroutine.ready = () => Now >= untilRealtime;
                    break;
                case CustomYieldInstruction instruction:
                    coroutine.ready = () => !instruction.keepWaiting;
                    break;
                case AsyncOperation operation:
                    coroutine.ready = () => operation.isDone;
                    break;
                default:
                    // Anything else waits one frame, including a nested IEnumerator or a
                    // Coroutine. Unity runs a yielded IEnumerator to its end and waits for a
                    // yielded Coroutine to finish.
                    coroutine.ready = () => s_Frame > frame;
                    break;
            }
            return true;
        }

        /// <summary>
        /// The main thread's SynchronizationContext: what is posted to it runs in the next frame,
        /// so an await begun on the main thread resumes there.
        /// </summary>
        sealed class MainThreadContext : SynchronizationContext
        {
            readonly ConcurrentQueue<(SendOrPostCallback callback, object state)> m_Posted =
                new ConcurrentQueue<(SendOrPostCallback, object)>();

            public override void Post(SendOrPostCallback d, object state) => m_Posted.Enqueue((d, state));
            public override SynchronizationContext CreateCopy() => this;

            public void Clear() => m_Posted.Clear();

            public void Run()
            {
                for (int count = m_Posted.Count; count > 0 && m_Posted.TryDequeue(out var posted); count--)
                {
                    try
                    {
                        posted.callback(posted.state);
                    }
                    catch (Exception e)
                    {
                        Debug.LogException(e);
                    }
                }
            }
        }
    }
}
