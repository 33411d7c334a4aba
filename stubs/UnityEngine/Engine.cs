// Stand-in for the Unity engine: the player loop, scenes, messages, coroutines and destruction. Program.cs drives it through UnityEngine.StandIn.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace UnityEngine.StandIn
{
    /// <summary>The player loop: what the engine does between and inside frames.</summary>
    public static class Engine
    {
        /// <summary>
        /// Drives frames in a fixed order. Boot runs the initializer methods and builds the first
        /// scene. Each Frame call then starts and updates the registered behaviours, resumes
        /// coroutines by phase, ticks scene loads, carries out destruction that has fallen due, and
        /// sleeps to keep the frame rate. Scene ids, the behaviour list and the coroutine list are
        /// static and shared by every caller. A scene load asked for during a frame happens at the
        /// end of that frame.
        /// </summary>
        public const int DontDestroyScene = -1;
        internal static int ActiveSceneId = 1;
        static int nextSceneId = 1;
        static readonly Dictionary<string, Action> scenes = new();
        static readonly List<MonoBehaviour> behaviours = new();
        static readonly List<(Object target, float at)> pendingDestroy = new();
        internal static readonly List<Object> Assets = new();
        static readonly Dictionary<(Type, string), MethodInfo> messages = new();
        internal static readonly Stopwatch Clock = Stopwatch.StartNew();
        static bool initialised;
        internal static event Action EndOfFrame;
        public static string ActiveScene { get; private set; } = "";
        public static event Action<string> SceneLoaded;
        /// <summary>Frames per second of real time the loop keeps to.</summary>
        public static int FrameRate = 60;

        public static void RegisterScene(string name, Action build) => scenes[name] = build;
        internal static bool HasScene(string name) => name != null && scenes.ContainsKey(name);

        /// <summary>Starts the program as the engine would: BeforeSceneLoad methods, the first scene, then AfterSceneLoad methods.</summary>
        public static void Boot(string firstScene)
        {
            if (initialised) return;
            initialised = true;
            RunInitializers(RuntimeInitializeLoadType.BeforeSceneLoad);
            LoadSceneNow(firstScene);
            RunInitializers(RuntimeInitializeLoadType.AfterSceneLoad);
        }

        /// <summary>
        /// Only the BeforeSceneLoad and AfterSceneLoad passes are ever run from Boot, so methods
        /// marked with Unity's other load types, such as SubsystemRegistration, never run here.
        /// </summary>
        static void RunInitializers(RuntimeInitializeLoadType when)
        {
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (assembly.IsDynamic || assembly.FullName.StartsWith("System") || assembly.FullName.StartsWith("Microsoft")) continue;
                Type[] types; try { types = assembly.GetTypes(); } catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                foreach (var type in types)
                    foreach (var method in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (method.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>() is { } a && a.loadType == when && method.GetParameters().Length == 0)
                            method.Invoke(null, null);
            }
        }

        internal static void LoadSceneNow(string name)
        {
            if (!scenes.TryGetValue(name, out var build)) throw new ArgumentException("Scene '" + name + "' couldn't be loaded because it has not been added to the build settings.");
            foreach (var root in Roots().Where(r => r.scene != DontDestroyScene).ToList()) root.DestroyNow();
            ActiveSceneId = ++nextSceneId; ActiveScene = name; Time.levelLoadTime = Time.time;
            build();
            SceneLoaded?.Invoke(name);
        }

        internal static IEnumerable<GameObject> Roots() => gameObjects.Where(g => g && g.transform.parent is null && g.scene != AssetScene).ToList();
        public const int AssetScene = -2;
        /// <summary>Makes an object an asset, as a prefab is: outside every scene, never updated or found, kept across loads, and a source for Instantiate.</summary>
        public static GameObject Asset(GameObject prefab) { prefab.scene = AssetScene; return prefab; }
        /// <summary>Puts an asset built by the start under a Resources path, as the Resources folder holds one whose references (prefabs) no file here can carry.</summary>
        public static void Resource<T>(string path, T asset) where T : Object { asset.name = System.IO.Path.GetFileName(path); Assets.Add(asset); Resources.loaded[(path, typeof(T))] = asset; }
        static readonly List<GameObject> gameObjects = new();
        internal static void Track(GameObject go) => gameObjects.Add(go);
        internal static IEnumerable<Component> AllComponents() => Roots().SelectMany(r => r.GetComponentsInChildren<Component>(true)).ToList();

        /// <summary>Every active root object of the loaded scenes, in creation order.</summary>
        public static IEnumerable<GameObject> RootObjects() => Roots().Where(g => g.activeSelf).ToList();

        internal static void Added(Component component)
        {
            // A script on an asset (a prefab) is never woken or updated; its copies are.
            if (component is not MonoBehaviour mono || component.transform.root.gameObject.scene == AssetScene) return;
            behaviours.Add(mono);
            if (mono.gameObject.activeInHierarchy) { Awake(mono); if (mono.enabled && !mono.destroyed) Send(mono, "OnEnable"); }
        }

        static void Awake(MonoBehaviour mono) { if (mono.awoken) return; mono.awoken = true; Send(mono, "Awake"); }

        internal static void HierarchyActivationChanged(GameObject go, bool active)
        {
            foreach (var c in go.components.ToArray())
            {
                if (c is not MonoBehaviour mono || !mono) continue;
                if (active) { Awake(mono); if (mono.enabled && mono && go.activeInHierarchy) Send(mono, "OnEnable"); }
                else { if (mono.awoken && mono.enabled) Send(mono, "OnDisable"); mono.StopAllCoroutines(); }
            }
            foreach (var child in go.transform.children.ToArray())
                if (child.gameObject.activeSelf) HierarchyActivationChanged(child.gameObject, active);
        }

        internal static void EnabledChanged(Behaviour behaviour, bool enabled)
        {
            if (behaviour is not MonoBehaviour mono) return;
            Awake(mono); Send(mono, enabled ? "OnEnable" : "OnDisable");
        }

        internal static void DestroyComponent(Component c)
        {
            if (c.destroyed) return;
            if (c is MonoBehaviour mono)
            {
                if (mono.awoken && mono.enabled && mono.gameObject.activeInHierarchy) Send(mono, "OnDisable");
                mono.StopAllCoroutines();
                if (mono.awoken) Send(mono, "OnDestroy");
                behaviours.Remove(mono);
            }
            c.gameObject.components.Remove(c);
            c.destroyed = true;
        }

        internal static void ScheduleDestroy(Object target, float delay) => pendingDestroy.Add((target, Time.time + delay));

        static MethodInfo Message(Type type, string name)
        {
            if (messages.TryGetValue((type, name), out var found)) return found;
            for (var t = type; t != null && t != typeof(MonoBehaviour) && found == null; t = t.BaseType)
                found = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly).FirstOrDefault(m => m.Name == name && !m.IsGenericMethodDefinition);
            return messages[(type, name)] = found;
        }

        /// <summary>Sends an engine message; an exception is logged and the loop goes on, as the engine does.</summary>
        internal static void Send(MonoBehaviour target, string name, params object[] args)
        {
            var method = Message(target.GetType(), name);
            if (method == null) return;
            try
            {
                var result = method.Invoke(target, method.GetParameters().Length == args.Length ? args : null);
                // Here a coroutine starts for any message that returns an IEnumerator; Unity runs
                // Start and some event messages, such as OnCollisionEnter, as coroutines, but not
                // Awake or Update.
                if (result is IEnumerator routine && target.gameObject.activeInHierarchy) Coroutine.Start(target, routine);
            }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
        }

        /// <summary>Sends a message with arguments to every live behaviour (OnApplicationPause, OnApplicationFocus, OnApplicationQuit).</summary>
        public static void Broadcast(string name, params object[] args) { foreach (var b in behaviours.ToList()) if (b && b.gameObject.activeInHierarchy) Send(b, name, args); }

        /// <summary>Runs one frame: Start, Update, coroutines, LateUpdate, OnGUI, canvas update, end of frame, destruction, paced to Application.targetFrameRate when set, else FrameRate.</summary>
        public static void Frame()
        {
            Time.BeginFrame();
            Devices.BeginFrame();
            foreach (var b in behaviours.ToList())
                if (b && !b.started && b.isActiveAndEnabled) { b.started = true; Send(b, "Start"); }
            // No FixedUpdate is sent and no physics step runs anywhere in the frame, unlike
            // Unity's player loop.
            foreach (var b in behaviours.ToList()) if (b && b.started && b.isActiveAndEnabled) Send(b, "Update");
            Coroutine.Resume(Coroutine.Phase.Update);
            AsyncScene.Tick();
            foreach (var b in behaviours.ToList()) if (b && b.started && b.isActiveAndEnabled) Send(b, "LateUpdate");
            GUI.BeginPass();
            foreach (var b in behaviours.ToList()) if (b && b.started && b.isActiveAndEnabled) Send(b, "OnGUI");
            GUI.EndPass();
            UI.UpdateCanvases();
            Coroutine.Resume(Coroutine.Phase.EndOfFrame);
            EndOfFrame?.Invoke();
            foreach (var (target, at) in pendingDestroy.ToList())
                if (at <= Time.time) { pendingDestroy.Remove((target, at)); if (target) target.DestroyNow(); }
            gameObjects.RemoveAll(g => !g);
            if (AsyncScene.PendingLoad is { } load) { AsyncScene.PendingLoad = null; LoadSceneNow(load); }
            Time.EndFrame(Application.targetFrameRate > 0 ? Application.targetFrameRate : FrameRate);
        }

        internal static Vector3 EulerAngles(Quaternion q)
        {
            float sinx = 2 * (q.w * q.x - q.y * q.z);
            float x = MathF.Abs(sinx) >= 1 ? MathF.CopySign(MathF.PI / 2, sinx) : MathF.Asin(sinx);
            float y = MathF.Atan2(2 * (q.w * q.y + q.x * q.z), 1 - 2 * (q.x * q.x + q.y * q.y));
            float z = MathF.Atan2(2 * (q.w * q.z + q.x * q.y), 1 - 2 * (q.x * q.x + q.z * q.z));
            static float D(float r) => Mathf.Repeat(r * Mathf.Rad2Deg, 360);
            return new Vector3(D(x), D(y), D(z));
        }
        internal static Quaternion LookRotation(Vector3 forward, Vector3 up)
        {
            forward = forward.normalized; if (forward.sqrMagnitude == 0) return Quaternion.identity;
            // The up argument is never used and roll is always 0, whereas Unity's LookRotation
            // turns the result so that its up axis follows the given up vector.
            float yaw = MathF.Atan2(forward.x, forward.z) * Mathf.Rad2Deg, pitch = -MathF.Asin(Mathf.Clamp(forward.y, -1, 1)) * Mathf.Rad2Deg;
            return Quaternion.Euler(pitch, yaw, 0);
        }
        internal static Quaternion FromToRotation(Vector3 from, Vector3 to)
        {
            from = from.normalized; to = to.normalized; var axis = Vector3.Cross(from, to);
            if (axis.sqrMagnitude < 1e-12f) return Vector3.Dot(from, to) > 0 ? Quaternion.identity : Quaternion.AngleAxis(180, MathF.Abs(from.x) < .9f ? Vector3.Cross(from, Vector3.right) : Vector3.Cross(from, Vector3.up));
            return Quaternion.AngleAxis(Vector3.Angle(from, to), axis);
        }
    }

    /// <summary>The scene load that LoadSceneAsync started: progress over a few frames, activation when allowed.</summary>
    sealed class AsyncScene : AsyncOperation
    {
        internal static string PendingLoad;
        static readonly List<AsyncScene> running = new();
        readonly string scene;
        internal AsyncScene(string scene) { this.scene = scene; running.Add(this); }
        internal static void Tick()
        {
            foreach (var op in running.ToList())
            {
                // Progress climbs by .15 a frame up to .9, so activation comes after about six
                // ticks at the earliest. Unity's pace depends on the real loading work.
                if (op.progressValue < .9f) { op.progressValue = MathF.Min(.9f, op.progressValue + .15f); continue; }
                if (!op.allowSceneActivation) continue;
                running.Remove(op); PendingLoad = op.scene; op.Complete();
            }
        }
    }
}

namespace UnityEngine
{
    using UnityEngine.StandIn;

    public class YieldInstruction { }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class WaitForFixedUpdate : YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction { internal readonly float seconds; public WaitForSeconds(float seconds) { this.seconds = seconds; } }
    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }
    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        float until = -1;
        public float waitTime { get; set; }
        public WaitForSecondsRealtime(float time) { waitTime = time; }
        public override bool keepWaiting { get { if (until < 0) until = Time.realtimeSinceStartup + waitTime; if (Time.realtimeSinceStartup < until) return true; until = -1; return false; } }
    }
    public sealed class WaitUntil : CustomYieldInstruction { readonly Func<bool> predicate; public WaitUntil(Func<bool> predicate) { this.predicate = predicate; } public override bool keepWaiting => !predicate(); }
    public sealed class WaitWhile : CustomYieldInstruction { readonly Func<bool> predicate; public WaitWhile(Func<bool> predicate) { this.predicate = predicate; } public override bool keepWaiting => predicate(); }

    public class AsyncOperation : YieldInstruction
    {
        internal float progressValue;
        bool done;
        public bool isDone => done || (Poll() && Completed());
        internal virtual bool Poll() => false;
        bool Completed() { Complete(); return true; }
        public float progress => done ? 1f : progressValue;
        public bool allowSceneActivation { get; set; } = true;
        public event Action<AsyncOperation> completed;
        internal void Complete() { if (done) return; done = true; progressValue = 1; completed?.Invoke(this); }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal enum Phase { Update, EndOfFrame }
        static readonly List<Coroutine> all = new();
        readonly MonoBehaviour owner;
        readonly Stack<IEnumerator> stack = new();
        object waiting;
        float waitUntil;
        internal bool finished;
        Coroutine(MonoBehaviour owner, IEnumerator routine) { this.owner = owner; stack.Push(routine); }
        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            var c = new Coroutine(owner, routine);
            owner.coroutines.Add(c); all.Add(c);
            c.Step();
            return c;
        }
        internal void Stop() { finished = true; owner.coroutines.Remove(this); all.Remove(this); }

        internal static void Resume(Phase phase)
        {
            foreach (var c in all.ToList())
            {
                if (c.finished) continue;
                if (!c.owner || !c.owner.gameObject.activeInHierarchy) { c.Stop(); continue; }
                if (c.Ready(phase)) c.Step();
            }
        }

        bool Ready(Phase phase)
        {
            switch (waiting)
            {
                case WaitForEndOfFrame: return phase == Phase.EndOfFrame;
                case WaitForSeconds: return phase == Phase.Update && Time.time >= waitUntil;
                case Coroutine other: return phase == Phase.Update && other.finished;
                case AsyncOperation op: return phase == Phase.Update && op.isDone;
                // WaitForFixedUpdate falls here and resumes after the next Update, because this
                // loop has no fixed step.
                default: return phase == Phase.Update;
            }
        }

        void Step()
        {
            waiting = null;
            while (stack.Count > 0)
            {
                var top = stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); Stop(); return; }
                if (finished) return;
                if (!more) { stack.Pop(); continue; }
                var current = top.Current;
                if (top is CustomYieldInstruction) return;
                if (current is IEnumerator nested) { stack.Push(nested); continue; }
                waiting = current;
                if (current is WaitForSeconds w) waitUntil = Time.time + w.seconds;
                return;
            }
            Stop();
        }
    }

    public enum RuntimePlatform { OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7, IPhonePlayer = 8, Android = 11, LinuxPlayer = 13, LinuxEditor = 16 }

    public class Time
    {
        static double last, now, unscaledNow;
        static float delta, unscaledDelta;
        internal static float levelLoadTime;
        static int frames;
        public static float timeScale { get; set; } = 1f;
        public static float maximumDeltaTime { get; set; } = 1f / 3f;
        public static float deltaTime => delta;
        public static float unscaledDeltaTime => unscaledDelta;
        public static float time => (float)now;
        public static float unscaledTime => (float)unscaledNow;
        public static float timeSinceLevelLoad => (float)now - levelLoadTime;
        public static int frameCount => frames;
        public static float realtimeSinceStartup => (float)Engine.Clock.Elapsed.TotalSeconds;
        public static double realtimeSinceStartupAsDouble => Engine.Clock.Elapsed.TotalSeconds;
        internal static void BeginFrame()
        {
            double real = Engine.Clock.Elapsed.TotalSeconds;
            unscaledDelta = frames == 0 ? 0 : (float)Math.Min(real - last, maximumDeltaTime);
            last = real; frames++;
            unscaledNow += unscaledDelta; delta = unscaledDelta * timeScale; now += delta;
        }
        internal static void EndFrame(int rate)
        {
            if (rate <= 0) return;
            double wait = last + 1.0 / rate - Engine.Clock.Elapsed.TotalSeconds;
            if (wait > 0) Thread.Sleep(TimeSpan.FromSeconds(wait));
        }
    }

    public class Debug
    {
        /// <summary>
        /// Messages go to standard error with a bracketed prefix and no stack trace, where Unity
        /// writes them to the Console window and the player log.
        /// </summary>
        public static void Log(object message) => Console.Error.WriteLine("[log] " + message);
        public static void LogWarning(object message) => Console.Error.WriteLine("[warning] " + message);
        public static void LogError(object message) => Console.Error.WriteLine("[error] " + message);
        public static void LogException(Exception exception) => Console.Error.WriteLine("[exception] " + exception);
    }
}

namespace UnityEngine.SceneManagement
{
    using UnityEngine.StandIn;
    public enum LoadSceneMode { Single = 0, Additive = 1 }
    public class SceneManager
    {
        public static void LoadScene(string sceneName)
        {
            if (!Engine.HasScene(sceneName)) { Debug.LogError("Scene '" + sceneName + "' couldn't be loaded because it has not been added to the build settings."); return; }
            AsyncScene.PendingLoad = sceneName;
        }
        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode)
        {
            // The mode is ignored, so an Additive load still destroys every root outside the
            // DontDestroyScene, while Unity keeps the open scenes.
            if (!Engine.HasScene(sceneName)) { Debug.LogError("Scene '" + sceneName + "' couldn't be loaded because it has not been added to the build settings."); return null; }
            return new AsyncScene(sceneName);
        }
    }
}
