// Stand-in for DOTween (DG.Tweening): tweens, the DOTween entry points, eases and the frame-driven tween manager.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using DG.Tweening.Core;
using DG.Tweening.Core.Easing;
using DG.Tweening.Core.Enums;

namespace DG.Tweening
{
    public delegate void TweenCallback();

    public enum Ease
    {
        Unset, Linear, InSine, OutSine, InOutSine, InQuad, OutQuad, InOutQuad, InCubic, OutCubic, InOutCubic,
        InQuart, OutQuart, InOutQuart, InQuint, OutQuint, InOutQuint, InExpo, OutExpo, InOutExpo,
        InCirc, OutCirc, InOutCirc, InElastic, OutElastic, InOutElastic, InBack, OutBack, InOutBack,
        InBounce, OutBounce, InOutBounce
    }

    public enum RotateMode { Fast, FastBeyond360 }
    public enum PathType { Linear, CatmullRom }
    public enum PathMode { Ignore, Full3D }

    /// <summary>A running animation: waits for the next frame, moves its value over game time with its ease,
    /// then sets the end value, fires onComplete and is killed (auto-kill, as DOTween does by default).</summary>
    public abstract class Tween
    {
        public TweenCallback onComplete;
        internal object target;
        internal float duration, elapsed;
        internal Ease ease = Ease.OutQuad; // DOTween's default ease
        internal bool unscaled;
        internal TweenState state = TweenState.Waiting;
        TaskCompletionSource<bool> done;

        internal Tween(object target, float duration) { this.target = target; this.duration = duration; TweenManager.Add(this); }

        internal bool Active => state == TweenState.Waiting || state == TweenState.Running;
        internal abstract void Begin();          // read the start value (first update)
        internal abstract void Apply(float p);   // p: eased progress, 0..1 (may overshoot)

        internal void Advance(float dt)
        {
            if (state == TweenState.Waiting) { Begin(); state = TweenState.Running; }
            elapsed += dt;
            float t = duration <= 0 ? 1 : Math.Min(elapsed / duration, 1f);
            Apply(t >= 1 ? 1f : EaseManager.Evaluate(ease, t));
            if (t >= 1) Finish();
        }

        // Kill(true): jump to the end now.
        internal void Complete()
        {
            if (!Active) return;
            try { if (state == TweenState.Waiting) Begin(); Apply(1f); }
            catch (Exception e) { UnityEngine.Debug.LogWarning("DOTween: tween killed after an error: " + e.Message); state = TweenState.Killed; End(); return; }
            Finish();
        }

        void Finish()
        {
            state = TweenState.Completed;
            try { onComplete?.Invoke(); }
            catch (Exception e) { UnityEngine.Debug.LogError("DOTween onComplete: " + e); }
            End();
        }

        internal void Kill(bool complete)
        {
            if (!Active) return;
            if (complete) { Complete(); return; }
            state = TweenState.Killed;
            End();
        }

        void End() { TweenManager.Remove(this); done?.TrySetResult(true); }

        internal Task Done
        {
            get
            {
                if (!Active) return Task.CompletedTask;
                return (done ??= new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously)).Task;
            }
        }
    }

    public abstract class Tweener : Tween
    {
        internal Tweener(object target, float duration) : base(target, duration) { }
        internal abstract void MakeFrom();
    }

    /// <summary>Tween of a value read by a getter and written by a setter (what DOTween.To and most shortcuts build).</summary>
    internal sealed class TweenerCore<T> : Tweener
    {
        readonly DOGetter<T> getter; readonly DOSetter<T> setter; readonly Func<T, T, float, T> lerp;
        T start, end; bool fromSet;

        internal TweenerCore(object target, DOGetter<T> getter, DOSetter<T> setter, T end, float duration, Func<T, T, float, T> lerp)
            : base(target, duration) { this.getter = getter; this.setter = setter; this.end = end; this.lerp = lerp; }

        internal override void Begin() { if (!fromSet) start = getter(); }
        internal override void Apply(float p) { setter(p == 1f ? end : lerp(start, end, p)); }

        // From(): jump to the given value now and tween back to the current one.
        internal override void MakeFrom()
        {
            if (state != TweenState.Waiting || fromSet) return;
            T current = getter();
            start = end; end = current; fromSet = true;
            setter(start);
        }
    }

    /// <summary>Tween that drives a shortcut's own motion (path, shake, punch, rotation) by progress.</summary>
    internal sealed class ProgressTween : Tweener
    {
        readonly Action begin; readonly Action<float> apply; bool reversed;
        internal ProgressTween(object target, float duration, Action begin, Action<float> apply) : base(target, duration) { this.begin = begin; this.apply = apply; }
        internal override void Begin() => begin?.Invoke();
        internal override void Apply(float p) => apply(reversed ? 1 - p : p);
        /// <summary>
        /// This stub only reverses progress, so the target stays put until the first update;
        /// DOTween's From sends the target to the start value at once.
        /// </summary>
        internal override void MakeFrom() { if (state == TweenState.Waiting) reversed = true; }
    }

    public static class DOTween
    {
        public static Tweener To(DOGetter<float> getter, DOSetter<float> setter, float endValue, float duration)
            => new TweenerCore<float>(null, getter, setter, endValue, duration, (a, b, t) => a + (b - a) * t);

        public static Tweener To(DOGetter<UnityEngine.Vector3> getter, DOSetter<UnityEngine.Vector3> setter, UnityEngine.Vector3 endValue, float duration)
            => new TweenerCore<UnityEngine.Vector3>(null, getter, setter, endValue, duration, UnityEngine.Vector3.LerpUnclamped);

        public static Tweener To(DOGetter<UnityEngine.Color> getter, DOSetter<UnityEngine.Color> setter, UnityEngine.Color endValue, float duration)
            => new TweenerCore<UnityEngine.Color>(null, getter, setter, endValue, duration, (a, b, t) => a + (b - a) * t);

        /// <summary>Kills every tween whose target is targetOrId; returns how many.</summary>
        public static int Kill(object targetOrId, bool complete = false)
        {
            int n = 0;
            foreach (var t in TweenManager.Snapshot())
                if (t.Active && t.target != null && ReferenceEquals(t.target, targetOrId)) { t.Kill(complete); n++; }
            return n;
        }
    }

    /// <summary>Advances the live tweens once a frame, after Update, on game time (or unscaled time when asked).</summary>
    internal static class TweenManager
    {
        static readonly List<Tween> tweens = new List<Tween>();
        static TweenManager() { UnityEngine.EngineLoop.FrameUpdate += Update; }

        internal static void Add(Tween t) => tweens.Add(t);
        internal static void Remove(Tween t) => tweens.Remove(t);
        internal static Tween[] Snapshot() => tweens.ToArray();

        static void Update()
        {
            foreach (var t in Snapshot())
            {
                if (!t.Active) continue;
                if (t.target is UnityEngine.Object o && o == null) { t.Kill(false); continue; } // target destroyed
                try { t.Advance(t.unscaled ? UnityEngine.Time.unscaledDeltaTime : UnityEngine.Time.deltaTime); }
                catch (Exception e)
                {
                    // DOTween's safe mode: a tween whose setter fails (its object gone) is killed, the game goes on.
                    UnityEngine.Debug.LogWarning("DOTween: tween killed after an error: " + e.Message);
                    t.Kill(false);
                }
            }
        }
    }
}

namespace DG.Tweening.Core
{
    public delegate T DOGetter<out T>();
    public delegate void DOSetter<in T>(T pNewValue);
}

namespace DG.Tweening.Core.Enums
{
    internal enum TweenState { Waiting, Running, Completed, Killed }
}

namespace DG.Tweening.Core.Easing
{
    /// <summary>Robert Penner's easing equations, on normalized time, with DOTween's default overshoot and period.</summary>
    internal static class EaseManager
    {
        const float PiOver2 = (float)(Math.PI / 2), TwoPi = (float)(Math.PI * 2), S = 1.70158f;

        internal static float Evaluate(Ease ease, float t)
        {
            switch (ease)
            {
                case Ease.Linear: return t;
                case Ease.InSine: return 1 - (float)Math.Cos(t * PiOver2);
                case Ease.OutSine: return (float)Math.Sin(t * PiOver2);
                case Ease.InOutSine: return -0.5f * ((float)Math.Cos(Math.PI * t) - 1);
                case Ease.InQuad: return t * t;
                case Ease.Unset:
                case Ease.OutQuad: return -t * (t - 2);
                case Ease.InOutQuad: return t < 0.5f ? 2 * t * t : -2 * t * t + 4 * t - 1;
                case Ease.InCubic: return t * t * t;
                case Ease.OutCubic: { float u = t - 1; return u * u * u + 1; }
                case Ease.InOutCubic: { if (t < 0.5f) return 4 * t * t * t; float u = 2 * t - 2; return 0.5f * u * u * u + 1; }
                case Ease.InQuart: return t * t * t * t;
                case Ease.OutQuart: { float u = t - 1; return 1 - u * u * u * u; }
                case Ease.InOutQuart: { if (t < 0.5f) return 8 * t * t * t * t; float u = t - 1; return 1 - 8 * u * u * u * u; }
                case Ease.InQuint: return t * t * t * t * t;
                case Ease.OutQuint: { float u = t - 1; return u * u * u * u * u + 1; }
                case Ease.InOutQuint: { if (t < 0.5f) return 16 * t * t * t * t * t; float u = 2 * t - 2; return 0.5f * u * u * u * u * u + 1; }
                case Ease.InExpo: return t == 0 ? 0 : (float)Math.Pow(2, 10 * (t - 1));
                case Ease.OutExpo: return t == 1 ? 1 : 1 - (float)Math.Pow(2, -10 * t);
                case Ease.InOutExpo:
                    if (t == 0 || t == 1) return t;
                    return t < 0.5f ? 0.5f * (float)Math.Pow(2, 20 * t - 10) : 1 - 0.5f * (float)Math.Pow(2, -20 * t + 10);
                case Ease.InCirc: return 1 - (float)Math.Sqrt(1 - t * t);
                case Ease.OutCirc: { float u = t - 1; return (float)Math.Sqrt(1 - u * u); }
                case Ease.InOutCirc:
                    { float u = 2 * t; if (u < 1) return -0.5f * ((float)Math.Sqrt(1 - u * u) - 1); u -= 2; return 0.5f * ((float)Math.Sqrt(1 - u * u) + 1); }
                case Ease.InElastic:
                    if (t == 0 || t == 1) return t;
                    return -(float)(Math.Pow(2, 10 * (t - 1)) * Math.Sin((t - 1 - 0.075f) * TwoPi / 0.3f));
                case Ease.OutElastic:
                    if (t == 0 || t == 1) return t;
                    return (float)(Math.Pow(2, -10 * t) * Math.Sin((t - 0.075f) * TwoPi / 0.3f)) + 1;
                case Ease.InOutElastic:
                    {
                        if (t == 0 || t == 1) return t;
                        float u = 2 * t - 1, p = 0.45f, s = p / 4;
                        if (u < 0) return -0.5f * (float)(Math.Pow(2, 10 * u) * Math.Sin((u - s) * TwoPi / p));
                        return (float)(Math.Pow(2, -10 * u) * Math.Sin((u - s) * TwoPi / p)) * 0.5f + 1;
                    }
                case Ease.InBack: return t * t * ((S + 1) * t - S);
                case Ease.OutBack: { float u = t - 1; return u * u * ((S + 1) * u + S) + 1; }
                case Ease.InOutBack:
                    {
                        float s = S * 1.525f, u = 2 * t;
                        if (u < 1) return 0.5f * (u * u * ((s + 1) * u - s));
                        u -= 2; return 0.5f * (u * u * ((s + 1) * u + s) + 2);
                    }
                case Ease.InBounce: return 1 - OutBounce(1 - t);
                case Ease.OutBounce: return OutBounce(t);
                case Ease.InOutBounce: return t < 0.5f ? (1 - OutBounce(1 - 2 * t)) * 0.5f : OutBounce(2 * t - 1) * 0.5f + 0.5f;
                default: return t;
            }
        }

        static float OutBounce(float t)
        {
            if (t < 1 / 2.75f) return 7.5625f * t * t;
            if (t < 2 / 2.75f) { t -= 1.5f / 2.75f; return 7.5625f * t * t + 0.75f; }
            if (t < 2.5f / 2.75f) { t -= 2.25f / 2.75f; return 7.5625f * t * t + 0.9375f; }
            t -= 2.625f / 2.75f; return 7.5625f * t * t + 0.984375f;
        }
    }
}
