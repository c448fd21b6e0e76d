// Stand-in for the Spine Unity runtime (namespace Spine.Unity): SkeletonAnimation and SkeletonUtilityBone components.
// No skeleton asset is shipped: each SkeletonAnimation gets an empty skeleton whose every animation lasts the fixed time (see Spine.Animation).
using System.Collections.Generic;
using UnityEngine;

namespace Spine.Unity
{
    /// <summary>Plays a skeleton's animations; its AnimationState advances each frame by Time.deltaTime * timeScale while the component is active and enabled.</summary>
    public class SkeletonAnimation : MonoBehaviour
    {
        [System.NonSerialized] public Spine.AnimationState state;
        public float timeScale = 1;
        public bool loop;
        [System.NonSerialized] private Skeleton skeleton;

        private void Awake() => Initialize();

        /// <summary>Builds the (empty) skeleton and its animation state once per component, and joins the frame loop.</summary>
        private void Initialize()
        {
            if (skeleton != null && skeleton.Owner == this) return; // an Instantiate copy carries the original's skeleton: it builds its own
            var data = new SkeletonData();
            skeleton = new Skeleton(data) { Owner = this };
            state = new Spine.AnimationState(new AnimationStateData(data));
            SpineLoop.Add(this);
        }

        public Spine.AnimationState AnimationState { get { Initialize(); return state; } }
        public Skeleton Skeleton { get { Initialize(); return skeleton; } }

        /// <summary>Name of the animation on track 0; setting it plays that animation (looping as `loop` says), or clears the track for an empty name, as Spine does.</summary>
        public string AnimationName
        {
            get => AnimationState.GetCurrent(0)?.Animation.Name;
            set
            {
                var current = AnimationState.GetCurrent(0);
                if (current != null && current.Animation.Name == value && current.Loop == loop) return;
                if (string.IsNullOrEmpty(value)) state.ClearTrack(0);
                else state.SetAnimation(0, value, loop);
            }
        }
    }

    /// <summary>Advances every live SkeletonAnimation once a frame.</summary>
    internal static class SpineLoop
    {
        private static readonly List<SkeletonAnimation> all = new List<SkeletonAnimation>();
        static SpineLoop() { EngineLoop.FrameUpdate += Tick; }
        public static void Add(SkeletonAnimation s) => all.Add(s);

        private static void Tick()
        {
            foreach (var s in all.ToArray())
            {
                if (s == null) { all.Remove(s); continue; }
                if (s.isActiveAndEnabled) s.state?.Update(Time.deltaTime * s.timeScale);
            }
        }
    }

    /// <summary>A bone's Unity object: Follow copies the bone, Override drives it. Without a skeleton it only keeps its mode.</summary>
    public class SkeletonUtilityBone : MonoBehaviour
    {
        public enum Mode { Follow, Override }
        public Mode mode;
    }
}
