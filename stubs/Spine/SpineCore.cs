// Stand-in for the Spine runtime (Esoteric Software's spine-csharp, namespace Spine): animation state, track entries, skeleton.
// No skeleton data is shipped, so every animation exists and lasts Animation.FixedDuration seconds of game time; no timeline events fire.
using System.Collections.Generic;

namespace Spine
{
    public class Animation
    {
        /// <summary>How long every animation lasts when there is no skeleton data.</summary>
        public const float FixedDuration = 0.5f;
        public string Name { get; }
        public float Duration { get; set; } = FixedDuration;
        public Animation(string name) { Name = name; }
        public override string ToString() => Name;
    }

    public class EventData
    {
        public string Name { get; }
        public EventData(string name) { Name = name; }
        public override string ToString() => Name;
    }

    public class Event
    {
        public EventData Data { get; }
        public Event(EventData data) { Data = data; }
        public override string ToString() => Data?.Name;
    }

    /// <summary>With no skeleton file every asked-for animation is there, with the fixed duration.</summary>
    public class SkeletonData
    {
        private readonly Dictionary<string, Animation> animations = new Dictionary<string, Animation>();
        public Animation FindAnimation(string animationName)
        {
            if (animationName == null) return null;
            if (!animations.TryGetValue(animationName, out var a)) animations[animationName] = a = new Animation(animationName);
            return a;
        }
    }

    public class AnimationStateData
    {
        private readonly Dictionary<(string, string), float> mixes = new Dictionary<(string, string), float>();
        public SkeletonData SkeletonData { get; }
        public AnimationStateData(SkeletonData skeletonData) { SkeletonData = skeletonData; }
        public void SetMix(string fromName, string toName, float duration) => mixes[(fromName, toName)] = duration;
        public float GetMix(Animation from, Animation to) =>
            from != null && to != null && mixes.TryGetValue((from.Name, to.Name), out var d) ? d : 0;
    }

    public class Skeleton
    {
        public SkeletonData Data { get; }
        public float R = 1, G = 1, B = 1, A = 1;
        public float ScaleX = 1;
        internal object Owner;
        public Skeleton(SkeletonData data) { Data = data; }
    }

    public class TrackEntry
    {
        public Animation Animation { get; internal set; }
        public int TrackIndex { get; internal set; }
        public bool Loop { get; set; }
        /// <summary>While queued: seconds after the previous entry's start at which this one becomes current. While current: seconds left before it plays.</summary>
        public float Delay { get; set; }
        public float TrackTime { get; set; }
        public float TimeScale { get; set; } = 1;
        public float AnimationStart { get; set; }
        public float AnimationEnd { get; set; }
        public TrackEntry Next { get; internal set; }
        /// <summary>True once the animation has played through at least once (as Spine: trackTime past the animation's length).</summary>
        public bool IsComplete => completions > 0;
        public float AnimationTime
        {
            get
            {
                float duration = AnimationEnd - AnimationStart;
                if (Loop) return duration == 0 ? AnimationStart : TrackTime % duration + AnimationStart;
                return System.Math.Min(TrackTime + AnimationStart, AnimationEnd);
            }
        }

        public event AnimationState.TrackEntryDelegate Start, End, Dispose, Complete;
        public event AnimationState.TrackEntryEventDelegate Event;

        internal bool ended;
        internal int completions;
        internal void OnStart() => Start?.Invoke(this);
        internal void OnEnd() => End?.Invoke(this);
        internal void OnDispose() => Dispose?.Invoke(this);
        internal void OnComplete() => Complete?.Invoke(this);
        public override string ToString() => Animation?.Name ?? "<none>";
    }

    /// <summary>
    /// Plays entries on tracks over game time. Per entry the events come as in Spine: Start when it becomes current,
    /// Complete at the end of each loop (once for a non-looping entry), End and Dispose when it is replaced or cleared,
    /// or, for a non-looping entry with nothing queued after it, right after its Complete (it stays current, holding its last pose).
    /// </summary>
    public class AnimationState
    {
        public delegate void TrackEntryDelegate(TrackEntry trackEntry);
        public delegate void TrackEntryEventDelegate(TrackEntry trackEntry, Event e);

        public event TrackEntryDelegate Start, End, Complete;
        public event TrackEntryEventDelegate Event;

        private readonly List<TrackEntry> tracks = new List<TrackEntry>();
        public AnimationStateData Data { get; }
        public float TimeScale { get; set; } = 1;

        public AnimationState(AnimationStateData data) { Data = data; }

        public TrackEntry GetCurrent(int trackIndex) => trackIndex >= 0 && trackIndex < tracks.Count ? tracks[trackIndex] : null;

        public TrackEntry SetAnimation(int trackIndex, string animationName, bool loop) =>
            SetAnimation(trackIndex, FindAnimation(animationName), loop);

        public TrackEntry SetAnimation(int trackIndex, Animation animation, bool loop)
        {
            var current = GetCurrent(trackIndex);
            if (current != null) DropQueue(current);
            var entry = NewEntry(trackIndex, animation, loop);
            SetCurrent(trackIndex, entry);
            return entry;
        }

        public TrackEntry AddAnimation(int trackIndex, string animationName, bool loop, float delay) =>
            AddAnimation(trackIndex, FindAnimation(animationName), loop, delay);

        public TrackEntry AddAnimation(int trackIndex, Animation animation, bool loop, float delay)
        {
            var last = GetCurrent(trackIndex);
            if (last == null)
            {
                var first = NewEntry(trackIndex, animation, loop);
                first.Delay = System.Math.Max(delay, 0);
                SetCurrent(trackIndex, first);
                return first;
            }
            while (last.Next != null) last = last.Next;
            var entry = NewEntry(trackIndex, animation, loop);
            last.Next = entry;
            if (delay <= 0)
            {
                // As Spine: queued to start when the previous entry completes (its current loop, if looping), less the mix.
                float duration = last.AnimationEnd - last.AnimationStart;
                if (duration != 0)
                {
                    delay += last.Loop ? duration * (1 + (int)(last.TrackTime / duration)) : System.Math.Max(duration, last.TrackTime);
                    delay -= Data.GetMix(last.Animation, animation);
                }
                else delay = last.TrackTime;
            }
            entry.Delay = System.Math.Max(delay, 0);
            return entry;
        }

        public void ClearTrack(int trackIndex)
        {
            var current = GetCurrent(trackIndex);
            if (current == null) return;
            DropQueue(current);
            tracks[trackIndex] = null;
            EndEntry(current);
        }

        /// <summary>Advances every track by delta seconds (already scaled by the owner's time scale).</summary>
        public void Update(float delta)
        {
            delta *= TimeScale;
            for (int i = 0; i < tracks.Count; i++)
            {
                var entry = tracks[i];
                if (entry == null) continue;
                float d = delta * entry.TimeScale;
                if (entry.Delay > 0)
                {
                    entry.Delay -= d;
                    if (entry.Delay > 0) continue;
                    d = -entry.Delay;
                    entry.Delay = 0;
                }
                Advance(entry, d);
            }
        }

        private void Advance(TrackEntry entry, float d)
        {
            while (true)
            {
                entry.TrackTime += d;
                var next = entry.Next;
                float until = next != null ? System.Math.Min(entry.TrackTime, next.Delay) : entry.TrackTime;
                FireCompletes(entry, until);
                if (next == null || entry.TrackTime < next.Delay || tracks[entry.TrackIndex] != entry) return;
                // The queued entry takes over; the time past its start carries into it.
                float over = (entry.TrackTime - next.Delay) / (entry.TimeScale == 0 ? 1 : entry.TimeScale);
                entry.Next = null;
                next.Delay = 0;
                SetCurrent(entry.TrackIndex, next);
                if (tracks[next.TrackIndex] != next) return;
                entry = next;
                d = over * next.TimeScale;
                if (d <= 0) return;
            }
        }

        private void FireCompletes(TrackEntry entry, float trackTime)
        {
            float duration = entry.AnimationEnd - entry.AnimationStart;
            int count = duration <= 0 ? 1 : (int)(trackTime / duration);
            if (!entry.Loop) count = System.Math.Min(count, 1);
            while (entry.completions < count && !entry.ended)
            {
                entry.completions++;
                entry.OnComplete();
                Complete?.Invoke(entry);
                if (tracks[entry.TrackIndex] != entry) return;
            }
            if (!entry.Loop && entry.completions > 0 && entry.Next == null && !entry.ended) EndEntry(entry);
        }

        private Animation FindAnimation(string name)
        {
            var a = Data.SkeletonData.FindAnimation(name);
            if (a == null) throw new System.ArgumentException("Animation not found: " + name, nameof(name));
            return a;
        }

        private TrackEntry NewEntry(int trackIndex, Animation animation, bool loop)
        {
            if (animation == null) throw new System.ArgumentNullException(nameof(animation));
            return new TrackEntry
            {
                Animation = animation, TrackIndex = trackIndex, Loop = loop,
                AnimationEnd = animation.Duration,
            };
        }

        private void SetCurrent(int index, TrackEntry entry)
        {
            while (tracks.Count <= index) tracks.Add(null);
            var from = tracks[index];
            tracks[index] = entry;
            entry.OnStart();
            Start?.Invoke(entry);
            if (from != null && from != entry) EndEntry(from);
        }

        private void DropQueue(TrackEntry entry)
        {
            var next = entry.Next;
            entry.Next = null;
            while (next != null)
            {
                var after = next.Next;
                next.Next = null;
                next.ended = true;
                next.OnDispose();
                next = after;
            }
        }

        private void EndEntry(TrackEntry entry)
        {
            if (entry.ended) return;
            entry.ended = true;
            entry.OnEnd();
            End?.Invoke(entry);
            entry.OnDispose();
        }
    }
}
