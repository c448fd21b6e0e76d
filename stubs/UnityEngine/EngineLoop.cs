// Stand-in for Unity's player loop: frames, Time, the main-thread SynchronizationContext, destruction,
// activation and scene loading from src/Scenes/<name>.json (the engine can't be had here).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace UnityEngine
{
    /// <summary>
    /// Plays the engine's frame loop for the game and for tests. Each EngineLoop.Frame advances
    /// Time by a fixed 1/60 second and then runs Start, FixedUpdate, Update, coroutines, posted
    /// continuations, FrameUpdate, LateUpdate and end-of-frame coroutines, followed by queued
    /// destroys and any requested scene. Scenes are built from JSON files beside the dll and then
    /// released, which calls Awake and OnEnable. Boot runs the [RuntimeInitializeOnLoadMethod]
    /// methods around the first scene, and Reset clears state between tests.
    /// </summary>
    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        /// <summary>
        /// realtimeSinceStartup follows the game's frame clock, gaining 1/60 second per Frame call,
        /// unlike Unity's, which reads the real clock.
        /// </summary>
        public static float realtimeSinceStartup => unscaledTime;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float fixedTime { get; internal set; }
        public static float timeScale { get; set; } = 1;
        public static int frameCount { get; internal set; }
    }

    /// <summary>Runs the game's frames: the host (the stand-in player, or a test) calls Frame() 60 times a game second.</summary>
    public static class EngineLoop
    {
        public const float FrameSeconds = 1f / 60f;
        /// <summary>Raised each frame after Update and the coroutines, before LateUpdate: tweens and animations advance here.</summary>
        public static event Action FrameUpdate;
        /// <summary>Every exception the game threw inside a frame, as Unity logs them.</summary>
        public static readonly List<Exception> Exceptions = new List<Exception>();

        internal static readonly List<GameObject> roots = new List<GameObject>();
        static readonly List<GameObject> all = new List<GameObject>();
        static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        internal static void AddBehaviour(Component c) { if (c is MonoBehaviour mb) behaviours.Add(mb); }
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        static readonly List<Object> destroyQueue = new List<Object>();
        static readonly List<(Object obj, float at)> timedDestroys = new List<(Object, float)>();
        static int building;
        static string pendingScene;
        static AsyncOperation pendingOp;
        internal static string activeScene = "";
        static readonly FrameContext context = new FrameContext();

        public static IDisposable Building() { building++; return new Scope(() => building--); }
        sealed class Scope : IDisposable { readonly Action a; public Scope(Action a) { this.a = a; } public void Dispose() => a(); }

        internal static void Register(GameObject go)
        {
            roots.Add(go);
            all.Add(go);
            if (building == 0) go.released = true;
        }
        internal static void Root(GameObject go) { if (!go.isAsset && !roots.Contains(go)) roots.Add(go); }
        internal static void Unroot(GameObject go) => roots.Remove(go);
        internal static int RootIndex(GameObject go) => roots.IndexOf(go);
        internal static IEnumerable<GameObject> Roots() => roots.Where(r => !r.destroyed).ToList();
        internal static IEnumerable<GameObject> AllObjects() => all.Where(g => !g.destroyed && !g.isAsset).ToList();
        static IEnumerable<GameObject> Subtree(GameObject g)
        {
            yield return g;
            foreach (var c in g.transform.children.ToList()) foreach (var x in Subtree(c.gameObject)) yield return x;
        }

        /// <summary>Makes a built hierarchy an asset (a prefab): never live, never in the scene.</summary>
        internal static void MakeAsset(GameObject root)
        {
            foreach (var g in Subtree(root)) { g.isAsset = true; g.released = false; }
            roots.Remove(root);
        }

        /// <summary>Brings a built hierarchy to life: Awake and OnEnable for what is active.</summary>
        internal static void Release(GameObject root)
        {
            foreach (var g in Subtree(root).ToList())
            {
                if (g.isAsset) continue;
                g.released = true;
                if (!g.activeInHierarchy) continue;
                foreach (var mb in g.components.OfType<MonoBehaviour>().ToList()) if (!mb.destroyed && g.activeInHierarchy) mb.Activate();
            }
        }

        internal static Dictionary<GameObject, bool> ActiveStates(GameObject go) => Subtree(go).ToDictionary(g => g, g => g.activeInHierarchy);

        internal static void ApplyActivation(GameObject go, Dictionary<GameObject, bool> before)
        {
            foreach (var g in Subtree(go).ToList())
            {
                if (!g.released || g.destroyed) continue;
                bool was = before != null && before.TryGetValue(g, out var b) && b, now = g.activeInHierarchy;
                if (was == now) continue;
                foreach (var mb in g.components.OfType<MonoBehaviour>().ToList())
                {
                    if (mb.destroyed) continue;
                    if (now) mb.Activate();
                    else { mb.Deactivate(); mb.StopAllCoroutines(); }
                }
            }
        }

        internal static void ComponentAdded(Component c)
        {
            if (c is MonoBehaviour mb && c.gameObject.activeInHierarchy) mb.Activate();
        }

        internal static void QueueDestroy(Object o) { if (!destroyQueue.Contains(o)) destroyQueue.Add(o); }
        internal static void DestroyLater(Object o, float t) => timedDestroys.Add((o, Time.time + t));

        internal static void DestroyNow(Object o)
        {
            if (o.destroyed) return;
            if (o is GameObject go)
            {
                foreach (var g in Subtree(go).Reverse().ToList())
                    foreach (var c in g.components.ToList()) DestroyComponent(c);
                foreach (var g in Subtree(go).ToList()) g.destroyed = true;
                if (go.transform.parent != null) go.transform.parent.children.Remove(go.transform);
                roots.Remove(go);
            }
            else if (o is Transform) DestroyNow(((Component)o).gameObject);
            else if (o is Component c) { DestroyComponent(c); c.gameObject?.components.Remove(c); }
            else o.destroyed = true;
        }

        static void DestroyComponent(Component c)
        {
            if (c.destroyed) return;
            if (c is MonoBehaviour mb)
            {
                mb.StopAllCoroutines();
                if (mb.onEnabled) mb.Deactivate();
                if (mb.awoken) Messages.Call(mb, "OnDestroy");
            }
            c.destroyed = true;
        }

        public static void Frame()
        {
            if (SynchronizationContext.Current != context) SynchronizationContext.SetSynchronizationContext(context);
            Time.frameCount++;
            Time.unscaledDeltaTime = FrameSeconds;
            Time.unscaledTime += FrameSeconds;
            Time.deltaTime = FrameSeconds * Time.timeScale;
            Time.time += Time.deltaTime;
            Input.BeginFrame();

            all.RemoveAll(g => g.destroyed);
            behaviours.RemoveAll(b => b.destroyed);
            var live = behaviours.Where(b => b.onEnabled).ToList();
            foreach (var mb in live)
                if (!mb.destroyed && mb.onEnabled && !mb.started) { mb.started = true; Messages.Call(mb, "Start"); }
            for (; Time.fixedTime + Time.fixedDeltaTime <= Time.time; Time.fixedTime += Time.fixedDeltaTime) // FixedUpdate on the fixed time step
                foreach (var mb in live)
                    if (!mb.destroyed && mb.onEnabled && mb.started) Messages.Call(mb, "FixedUpdate");
            foreach (var mb in live)
                if (!mb.destroyed && mb.onEnabled && mb.started) Messages.Call(mb, "Update");
            StepCoroutines(false);
            context.Pump();
            FrameUpdate?.Invoke();
            foreach (var mb in live)
                if (!mb.destroyed && mb.onEnabled && mb.started) Messages.Call(mb, "LateUpdate");
            StepCoroutines(true);

            foreach (var (obj, at) in timedDestroys.ToList())
                if (Time.time >= at) { timedDestroys.Remove((obj, at)); QueueDestroy(obj); }
            while (destroyQueue.Count > 0)
            {
                var list = destroyQueue.ToList(); destroyQueue.Clear();
                foreach (var o in list) DestroyNow(o);
            }
            if (pendingScene != null) LoadPendingScene();
            Input.EndFrame();
        }

        static void StepCoroutines(bool endOfFrame)
        {
            foreach (var c in coroutines.ToList())
            {
                if (c.done || c.owner == null || c.endOfFrame != endOfFrame || c.lastStep == Time.frameCount && !endOfFrame) continue;
                if (c.waiting != null && c.waiting()) continue;
                c.Step();
            }
            coroutines.RemoveAll(c => c.done || c.owner == null);
            foreach (var r in roots.ToList()) { } // keep order stable
        }

        /// <summary>Loads a scene at the end of this frame, as Unity does.</summary>
        internal static AsyncOperation RequestScene(string name)
        {
            pendingScene = name;
            pendingOp = new AsyncOperation();
            return pendingOp;
        }

        static void LoadPendingScene()
        {
            if (pendingOp != null && !pendingOp.allowSceneActivation) return;
            string name = pendingScene; var op = pendingOp;
            pendingScene = null; pendingOp = null;
            foreach (var r in roots.ToList()) if (!r.persistent) DestroyNow(r);
            LoadSceneNow(name);
            op?.Complete();
        }

        /// <summary>Builds src/Scenes/&lt;name&gt;.json (copied beside the game's dll) and brings it to life.</summary>
        public static void LoadSceneNow(string name)
        {
            string path = Path.Combine(AppContext.BaseDirectory, "Scenes", name + ".json");
            if (!File.Exists(path)) throw new FileNotFoundException($"Scene '{name}' has no file", path);
            activeScene = name;
            var built = SceneFile.Build(File.ReadAllText(path));
            foreach (var r in built) Release(r);
            SceneManagement.SceneManager.RaiseLoaded(name);
        }

        /// <summary>Starts the game as Unity's player does: the [RuntimeInitializeOnLoadMethod] methods, then the first scene.</summary>
        public static void Boot(string firstScene)
        {
            SynchronizationContext.SetSynchronizationContext(context);
            System.Reflection.Assembly.Load("Assembly-CSharp");
            var inits = AppDomain.CurrentDomain.GetAssemblies().Where(a => a.GetName().Name == "Assembly-CSharp")
                .SelectMany(a => a.GetTypes()).SelectMany(t => t.GetMethods(System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic))
                .Select(m => (m, a: m.GetCustomAttributes(typeof(RuntimeInitializeOnLoadMethodAttribute), false).FirstOrDefault() as RuntimeInitializeOnLoadMethodAttribute))
                .Where(x => x.a != null).ToList();
            foreach (var (m, a) in inits) if (a.loadType != RuntimeInitializeLoadType.AfterSceneLoad) m.Invoke(null, null);
            LoadSceneNow(firstScene);
            foreach (var (m, a) in inits) if (a.loadType == RuntimeInitializeLoadType.AfterSceneLoad) m.Invoke(null, null);
        }

        /// <summary>Destroys every object of the scenes (the persistent ones too) and clears pending work: a fresh start
        /// for a test. Persistent objects the game's code made itself (singletons made in static constructors, which run
        /// once a process) stay, as the statics that hold them do.</summary>
        public static void Reset()
        {
            foreach (var r in roots.ToList()) if (!r.persistent || r.fromFile) DestroyNow(r);
            roots.RemoveAll(r => r.destroyed); coroutines.Clear(); destroyQueue.Clear(); timedDestroys.Clear();
            pendingScene = null; pendingOp = null; Exceptions.Clear();
            Time.timeScale = 1;
            Time.fixedTime = Time.time;
            context.Clear();
            Input.Reset();
            InputSystem.Gamepad.Unplug();
            foreach (var t in DG.Tweening.TweenManager.Snapshot()) t.Kill(false);
            if (Steamworks.SteamClient.IsValid) Steamworks.SteamClient.Shutdown();
        }

        sealed class FrameContext : SynchronizationContext
        {
            readonly ConcurrentQueue<(SendOrPostCallback, object)> queue = new ConcurrentQueue<(SendOrPostCallback, object)>();
            public override void Post(SendOrPostCallback d, object state) => queue.Enqueue((d, state));
            public override void Send(SendOrPostCallback d, object state) => d(state);
            public override SynchronizationContext CreateCopy() => this;
            public void Clear() { while (queue.TryDequeue(out _)) { } }
            public void Pump()
            {
                int n = queue.Count;
                while (n-- > 0 && queue.TryDequeue(out var w))
                {
                    try { w.Item1(w.Item2); }
                    catch (Exception e) { Debug.LogException(e); }
                }
            }
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene
    {
        public string name { get; internal set; }
        /// <summary>
        /// isLoaded is always true here, unlike Unity, which gives false for a scene that is not
        /// loaded.
        /// </summary>
        public bool isLoaded => true;
        public bool IsValid() => !string.IsNullOrEmpty(name);
        /// <summary>
        /// Gives every live root, including objects kept across scene loads, unlike Unity, which
        /// gives only the roots of this scene.
        /// </summary>
        public GameObject[] GetRootGameObjects() => EngineLoop.Roots().ToArray();
        public static bool operator ==(Scene a, Scene b) => a.name == b.name;
        public static bool operator !=(Scene a, Scene b) => a.name != b.name;
        public override bool Equals(object o) => o is Scene s && s == this;
        public override int GetHashCode() => name?.GetHashCode() ?? 0;
    }

    public static class SceneManager
    {
        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static Scene GetActiveScene() => new Scene { name = EngineLoop.activeScene };
        public static void LoadScene(string name) => EngineLoop.RequestScene(name);
        /// <summary>
        /// The mode is ignored, so an additive load also destroys every non-persistent root and
        /// sceneLoaded always reports Single, unlike Unity, which keeps the scenes already loaded
        /// for Additive.
        /// </summary>
        public static void LoadScene(string name, LoadSceneMode mode) => EngineLoop.RequestScene(name);
        public static AsyncOperation LoadSceneAsync(string name) => EngineLoop.RequestScene(name);
        public static AsyncOperation LoadSceneAsync(string name, LoadSceneMode mode) => EngineLoop.RequestScene(name);
        internal static void RaiseLoaded(string name)
        {
            foreach (Action<Scene, LoadSceneMode> h in sceneLoaded?.GetInvocationList() ?? new Delegate[0])
            {
                try { h(new Scene { name = name }, LoadSceneMode.Single); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }
    }
}
