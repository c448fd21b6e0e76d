// Stand-in for Unity's Behaviour and MonoBehaviour with their life cycle (Awake, OnEnable, Start, Update,
// LateUpdate, OnDisable, OnDestroy), coroutines, Invoke and the yield instructions (the engine can't be had here).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Drives a behaviour's life cycle: releasing an object, changes to its activation and flips of
    /// enabled call Activate or Deactivate, which send Awake once and then OnEnable or OnDisable.
    /// Messages finds these methods by reflection and caches them by type, name and arity. A
    /// coroutine is a stack of enumerators; StartCoroutine steps it at once, EngineLoop steps it
    /// each frame after that, and each yield instruction sets a waiting test. Invoke runs as one of
    /// these coroutines.
    /// </summary>
    public class Behaviour : Component
    {
        bool enabledFlag = true;
        public bool enabled
        {
            get => enabledFlag;
            set
            {
                if (enabledFlag == value) return;
                enabledFlag = value;
                if (this is MonoBehaviour mb && gameObject != null && gameObject.released && gameObject.activeInHierarchy)
                {
                    if (value) mb.Activate(); else mb.Deactivate();
                }
            }
        }
        public bool isActiveAndEnabled => enabledFlag && gameObject != null && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, onEnabled, started;
        internal readonly List<Coroutine> coroutines = new List<Coroutine>();

        internal void Activate()
        {
            if (!awoken)
            {
                awoken = true;
                Messages.Call(this, "Awake");
                if (destroyed) return;
            }
            if (enabled && !onEnabled && gameObject.activeInHierarchy)
            {
                onEnabled = true;
                Messages.Call(this, "OnEnable");
            }
        }

        internal void Deactivate()
        {
            if (!onEnabled) return;
            onEnabled = false;
            Messages.Call(this, "OnDisable");
        }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (!gameObject.activeInHierarchy)
            {
                Debug.LogError($"Coroutine couldn't be started because the game object '{name}' is inactive!");
                return new Coroutine(this, routine) { done = true };
            }
            var c = new Coroutine(this, routine);
            coroutines.Add(c);
            EngineLoop.coroutines.Add(c);
            c.Step();
            return c;
        }
        public Coroutine StartCoroutine(string methodName) => StartCoroutine((IEnumerator)Messages.Find(GetType(), methodName).Invoke(this, null));
        public Coroutine StartCoroutine(string methodName, object value) => StartCoroutine((IEnumerator)Messages.Find(GetType(), methodName, 1).Invoke(this, new[] { value }));
        public void StopCoroutine(Coroutine c) { if (c != null) c.done = true; }
        public void StopCoroutine(IEnumerator routine) { foreach (var c in coroutines) if (c.routine == routine) c.done = true; }
        /// <summary>
        /// Matches only the methodName field, which StartCoroutine(string) never sets, so this
        /// stops Invoke's coroutines given their "Invoke:" name but not coroutines started by name,
        /// unlike Unity.
        /// </summary>
        public void StopCoroutine(string methodName) { foreach (var c in coroutines) if (c.methodName == methodName) c.done = true; }
        public void StopAllCoroutines() { foreach (var c in coroutines) c.done = true; coroutines.Clear(); }

        /// <summary>
        /// Invoke runs as a coroutine, so StopAllCoroutines cancels it here, while Unity's
        /// StopAllCoroutines leaves pending invokes alone.
        /// </summary>
        public void Invoke(string methodName, float time) => StartCoroutine(InvokeRoutine(methodName, time, -1)).methodName = "Invoke:" + methodName;
        public void CancelInvoke() { foreach (var c in coroutines) if (c.methodName?.StartsWith("Invoke:") == true) c.done = true; }
        public void CancelInvoke(string methodName) => StopCoroutine("Invoke:" + methodName);
        IEnumerator InvokeRoutine(string methodName, float time, float repeat)
        {
            if (time > 0) yield return new WaitForSeconds(time);
            do
            {
                Messages.Call(this, methodName);
                if (repeat >= 0) yield return new WaitForSeconds(repeat);
            } while (repeat >= 0);
        }

        public static void print(object message) => Debug.Log(message);
    }

    public class YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour owner;
        internal readonly IEnumerator routine;
        internal string methodName;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal bool done, endOfFrame;
        internal Func<bool> waiting;
        internal int lastStep = -1;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner; this.routine = routine;
            stack.Push(routine);
        }

        internal void Step()
        {
            lastStep = Time.frameCount;
            waiting = null; endOfFrame = false;
            while (!done)
            {
                if (stack.Count == 0 || owner == null) { done = true; return; }
                var top = stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); done = true; return; }
                if (!moved) { stack.Pop(); continue; }
                switch (top.Current)
                {
                    case null: return;
                    case WaitForSeconds w: float end = Time.time + w.seconds; waiting = () => Time.time < end; return;
                    case CustomYieldInstruction c: waiting = () => c.keepWaiting; return;
                    case WaitForEndOfFrame _: endOfFrame = true; return;
                    case Coroutine c: waiting = () => !c.done; return;
                    case AsyncOperation op: waiting = () => !op.isDone; return;
                    case System.Threading.Tasks.Task t: waiting = () => !t.IsCompleted; return;
                    case IEnumerator e: stack.Push(e); continue;
                    default: return;
                }
            }
        }
    }

    public class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }
    public sealed class WaitForEndOfFrame : YieldInstruction { }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }
    public sealed class WaitForSecondsRealtime : CustomYieldInstruction
    {
        readonly float end;
        public WaitForSecondsRealtime(float time) { end = Time.realtimeSinceStartup + time; }
        public override bool keepWaiting => Time.realtimeSinceStartup < end;
    }
    public sealed class WaitUntil : CustomYieldInstruction
    {
        readonly Func<bool> predicate;
        public WaitUntil(Func<bool> predicate) { this.predicate = predicate; }
        public override bool keepWaiting => !predicate();
    }
    public sealed class WaitWhile : CustomYieldInstruction
    {
        readonly Func<bool> predicate;
        public WaitWhile(Func<bool> predicate) { this.predicate = predicate; }
        public override bool keepWaiting => predicate();
    }

    public class AsyncOperation : YieldInstruction
    {
        internal bool done;
        public bool isDone => done;
        /// <summary>
        /// progress is fixed at 0.5 while a load is pending, or 0.9 when activation is held back,
        /// unlike Unity, whose value rises as the scene loads.
        /// </summary>
        public float progress => done ? 1 : allowSceneActivation ? 0.5f : 0.9f;
        public bool allowSceneActivation { get; set; } = true;
        public int priority { get; set; }
        public event Action<AsyncOperation> completed;
        internal void Complete() { done = true; completed?.Invoke(this); }
    }

    /// <summary>Finds and calls Unity's message methods (Awake, Update, OnMouseDown, ...) by name, public or private.</summary>
    static class Messages
    {
        static readonly Dictionary<(Type, string, int), MethodInfo> cache = new Dictionary<(Type, string, int), MethodInfo>();

        public static MethodInfo Find(Type type, string name, int args = 0)
        {
            if (cache.TryGetValue((type, name, args), out var m)) return m;
            for (var t = type; t != null && t != typeof(MonoBehaviour) && m == null; t = t.BaseType)
                m = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .FirstOrDefault(x => x.Name == name && x.GetParameters().Length == args && !x.IsGenericMethod);
            return cache[(type, name, args)] = m;
        }

        public static void Call(MonoBehaviour b, string name)
        {
            var m = Find(b.GetType(), name);
            if (m == null) return;
            try
            {
                object r = m.Invoke(b, null);
                if (r is IEnumerator e && b.gameObject.activeInHierarchy) b.StartCoroutine(e);
            }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
        }

        public static void Send(GameObject go, string name, object value, bool children)
        {
            foreach (var c in go.components.OfType<MonoBehaviour>().ToList())
            {
                var m = Find(c.GetType(), name, 1) ?? Find(c.GetType(), name);
                if (m == null) continue;
                try { m.Invoke(c, m.GetParameters().Length == 1 ? new[] { value } : null); }
                catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
            }
            if (children) foreach (var ch in go.transform.children.ToList()) Send(ch.gameObject, name, value, true);
        }
    }
}
