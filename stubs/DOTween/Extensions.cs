// Stand-in for DOTween (DG.Tweening): the tween control/settings extensions and the shortcut extensions
// (Transform, Camera, SpriteRenderer, TextMesh Pro) the game calls.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using DG.Tweening.Core;
using UnityEngine;

namespace DG.Tweening
{
    public static class TweenExtensions
    {
        public static void Kill(this Tween t, bool complete = false) { if (t != null) t.Kill(complete); }
        public static bool IsActive(this Tween t) => t != null && t.Active;
        public static bool IsPlaying(this Tween t) => t != null && t.Active;
        /// <summary>
        /// Unlike DOTween, where IsComplete gives false for a tween that is no longer active, this
        /// stub keeps the Completed state after the auto-kill, so a finished tween still reports
        /// true.
        /// </summary>
        public static bool IsComplete(this Tween t) => t != null && t.state == Core.Enums.TweenState.Completed;
    }

    public static class TweenSettingsExtensions
    {
        public static T SetEase<T>(this T t, Ease ease) where T : Tween { if (t != null) t.ease = ease; return t; }
        public static T SetUpdate<T>(this T t, bool isIndependentUpdate) where T : Tween { if (t != null) t.unscaled = isIndependentUpdate; return t; }
        public static T OnComplete<T>(this T t, TweenCallback action) where T : Tween { if (t != null) t.onComplete = action; return t; }
        public static T From<T>(this T t) where T : Tweener { t?.MakeFrom(); return t; }
    }

    public static class DOTweenModuleUnityVersion
    {
        /// <summary>Completes when the tween completes or is killed.</summary>
        public static Task AsyncWaitForCompletion(this Tween t) => t.Done;
    }

    public static class ShortcutExtensions
    {
        static Tweener V3(Transform target, DOGetter<Vector3> get, DOSetter<Vector3> set, Vector3 end, float duration)
            => new TweenerCore<Vector3>(target, get, set, end, duration, Vector3.LerpUnclamped);

        public static int DOKill(this Component target, bool complete = false) => DOTween.Kill(target, complete);

        public static Tweener DOScale(this Transform target, Vector3 endValue, float duration)
            => V3(target, () => target.localScale, x => target.localScale = x, endValue, duration);
        public static Tweener DOScale(this Transform target, float endValue, float duration)
            => DOScale(target, new Vector3(endValue, endValue, endValue), duration);

        public static Tweener DOMove(this Transform target, Vector3 endValue, float duration, bool snapping = false)
            => V3(target, () => target.position, x => target.position = Snap(x, snapping), endValue, duration);

        public static Tweener DOLocalMove(this Transform target, Vector3 endValue, float duration, bool snapping = false)
            => V3(target, () => target.localPosition, x => target.localPosition = Snap(x, snapping), endValue, duration);

        public static Tweener DOMoveX(this Transform target, float endValue, float duration, bool snapping = false)
            => new TweenerCore<float>(target, () => target.position.x, x =>
            {
                var p = target.position; p.x = snapping ? Mathf.Round(x) : x; target.position = p;
            }, endValue, duration, (a, b, t) => a + (b - a) * t);

        public static Tweener DORotate(this Transform target, Vector3 endValue, float duration, RotateMode mode = RotateMode.Fast)
        {
            if (mode == RotateMode.FastBeyond360) // turn through the euler angles as given, full turns included
                return V3(target, () => target.rotation.eulerAngles, x => target.rotation = Quaternion.Euler(x), endValue, duration);
            Quaternion from = default, to = Quaternion.Euler(endValue);
            return new ProgressTween(target, duration, () => from = target.rotation, p => target.rotation = Quaternion.Slerp(from, to, p));
        }

        // Blendable tweens add their change to whatever else moves the same value, as DOTween's do.
        public static Tweener DOBlendableMoveBy(this Transform target, Vector3 byValue, float duration, bool snapping = false)
        {
            Vector3 to = Vector3.zero;
            return V3(target, () => to, x => { Vector3 d = x - to; to = x; target.position = Snap(target.position + d, snapping); }, byValue, duration);
        }

        public static Tweener DOBlendableLocalMoveBy(this Transform target, Vector3 byValue, float duration, bool snapping = false)
        {
            Vector3 to = Vector3.zero;
            return V3(target, () => to, x => { Vector3 d = x - to; to = x; target.localPosition = Snap(target.localPosition + d, snapping); }, byValue, duration);
        }

        public static Tweener DOBlendableScaleBy(this Transform target, Vector3 byValue, float duration)
        {
            Vector3 to = Vector3.zero;
            return V3(target, () => to, x => { Vector3 d = x - to; to = x; target.localScale = target.localScale + d; }, byValue, duration);
        }

        public static Tweener DOBlendableLocalRotateBy(this Transform target, Vector3 byValue, float duration, RotateMode mode = RotateMode.Fast)
        {
            Vector3 to = Vector3.zero;
            // The mode argument is ignored in this stub and the Euler change is always applied as
            // given, while DOTween passes mode on to the rotation.
            return V3(target, () => to, x => { Vector3 d = x - to; to = x; target.localRotation = Quaternion.Euler(d) * target.localRotation; }, byValue, duration);
        }

        /// <summary>Moves along the waypoints (from the current position) at even speed; CatmullRom curves through them.</summary>
        public static Tweener DOPath(this Transform target, Vector3[] path, float duration, PathType pathType = PathType.Linear, PathMode pathMode = PathMode.Full3D, int resolution = 10)
        {
            var pts = new List<Vector3>(); var lens = new List<float>();
            return new ProgressTween(target, duration, () =>
            {
                var wp = new List<Vector3> { target.position }; wp.AddRange(path);
                pts.Clear(); lens.Clear(); pts.Add(wp[0]); lens.Add(0);
                int steps = pathType == PathType.CatmullRom ? Math.Max(1, resolution) : 1;
                for (int i = 0; i < wp.Count - 1; i++)
                    for (int k = 1; k <= steps; k++)
                    {
                        float u = (float)k / steps;
                        Vector3 q = pathType == PathType.CatmullRom
                            ? CatmullRom(wp[Math.Max(i - 1, 0)], wp[i], wp[i + 1], wp[Math.Min(i + 2, wp.Count - 1)], u)
                            : Vector3.LerpUnclamped(wp[i], wp[i + 1], u);
                        lens.Add(lens[lens.Count - 1] + (q - pts[pts.Count - 1]).magnitude); pts.Add(q);
                    }
            }, p =>
            {
                float total = lens[lens.Count - 1], d = Mathf.Clamp01(p) * total;
                int j = 1; while (j < lens.Count - 1 && lens[j] < d) j++;
                float seg = lens[j] - lens[j - 1];
                target.position = seg <= 0 ? pts[j] : Vector3.LerpUnclamped(pts[j - 1], pts[j], (d - lens[j - 1]) / seg);
            });
        }

        public static Tweener DOShakePosition(this Transform target, float duration, float strength = 1, int vibrato = 10, float randomness = 90, bool snapping = false, bool fadeOut = true)
            => Shake(target, target, duration, new Vector3(strength, strength, strength), vibrato, randomness, snapping, fadeOut);

        public static Tweener DOShakePosition(this Camera target, float duration, Vector3 strength, int vibrato = 10, float randomness = 90, bool fadeOut = true)
            => Shake(target, target.transform, duration, strength, vibrato, randomness, false, fadeOut);

        /// <summary>Springs the local position towards punch and back, oscillating (vibrato) and settling at the start.</summary>
        public static Tweener DOPunchPosition(this Transform target, Vector3 punch, float duration, int vibrato = 10, float elasticity = 1, bool snapping = false)
        {
            Vector3 origin = default; float n = Math.Max(1f, vibrato * duration);
            return new ProgressTween(target, duration, () => origin = target.localPosition, p =>
            {
                float s = (float)Math.Sin(Math.PI * n * p); if (s < 0) s *= Mathf.Clamp01(elasticity);
                target.localPosition = Snap(p >= 1 ? origin : origin + punch * ((1 - p) * s), snapping);
            }).SetEase(Ease.Linear);
        }

        /// <summary>
        /// Shake offsets come from this separate System.Random, so unlike DOTween's shakes, which
        /// draw from UnityEngine.Random, they leave UnityEngine.Random.state untouched.
        /// </summary>
        static readonly System.Random rng = new System.Random();

        // Random offsets, each turned about 180° (± randomness) from the last, weakening when fadeOut; ends back at the start.
        static Tweener Shake(object target, Transform tr, float duration, Vector3 strength, int vibrato, float randomness, bool snapping, bool fadeOut)
        {
            int n = Math.Max(2, (int)(vibrato * duration));
            var offs = new Vector3[n + 1];
            double ang = rng.NextDouble() * 360;
            for (int i = 1; i < n; i++)
            {
                float k = fadeOut ? (float)(n - i) / n : 1f;
                double r = ang * Math.PI / 180;
                offs[i] = new Vector3((float)Math.Cos(r) * strength.x * k, (float)Math.Sin(r) * strength.y * k, 0);
                ang = ang - 180 + (rng.NextDouble() * 2 - 1) * randomness;
            }
            Vector3 origin = default;
            return new ProgressTween(target, duration, () => origin = tr.localPosition, p =>
            {
                float f = Mathf.Clamp01(p) * n; int i = Math.Min((int)f, n - 1);
                tr.localPosition = Snap(origin + Vector3.LerpUnclamped(offs[i], offs[i + 1], f - i), snapping);
            }).SetEase(Ease.Linear);
        }

        static Vector3 CatmullRom(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3, float t)
        {
            float t2 = t * t, t3 = t2 * t;
            return 0.5f * (2f * p1 + (p2 - p0) * t + (2f * p0 - 5f * p1 + 4f * p2 - p3) * t2 + (3f * p1 - p0 - 3f * p2 + p3) * t3);
        }

        static Vector3 Snap(Vector3 v, bool snapping) => snapping ? new Vector3(Mathf.Round(v.x), Mathf.Round(v.y), Mathf.Round(v.z)) : v;
    }

    public static class DOTweenModuleSprite
    {
        public static Tweener DOFade(this SpriteRenderer target, float endValue, float duration)
            => new TweenerCore<float>(target, () => target.color.a, a => { var c = target.color; c.a = a; target.color = c; }, endValue, duration, (a, b, t) => a + (b - a) * t);
    }

    public static class ShortcutExtensionsTMPText
    {
        public static Tweener DOFade(this TMPro.TMP_Text target, float endValue, float duration)
            => new TweenerCore<float>(target, () => target.color.a, a => { var c = target.color; c.a = a; target.color = c; }, endValue, duration, (a, b, t) => a + (b - a) * t);
    }
}
