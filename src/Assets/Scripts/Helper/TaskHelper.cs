/*
 * Turns game time, DOTween tweens and Spine track entries into awaitable Tasks for async game
 * code. Every time wait goes through WaitFrames, which resumes once a frame via Task.Yield (or a 1
 * ms delay when there is no SynchronizationContext) and adds up Time.unscaledTime deltas. Scaled
 * waits multiply those deltas by TimeScale, so they follow TaskHelper.TimeScale rather than
 * Time.timeScale. Tween waits poll every frame, while Spine waits subscribe to the entry's events
 * and complete a TaskCompletionSource when the first one fires.
 */
using System.Threading;
using System.Threading.Tasks;
using DG.Tweening;
using Spine;
using UnityEngine;

namespace DeckBuildingGame
{
    /// <summary>
    /// 等待工具：在游戏循环的 SynchronizationContext 上逐帧检查（Task.Yield 的后续在下一帧执行）
    /// </summary>
    public static class TaskHelper
    {
        /// <summary>
        /// 等待用的时间倍率（慢动作时与 Time.timeScale 一起设置）
        /// </summary>
        public static float TimeScale { get; set; } = 1f;

        /// <summary>
        /// 等待 seconds 秒游戏时间（按 TimeScale 缩放）
        /// </summary>
        public static Task Wait(this float seconds)
        {
            return Wait(seconds, CancellationToken.None);
        }

        public static Task Wait(float seconds, CancellationToken token)
        {
            // Passing true makes this wait scaled: every frame's real delta is multiplied by
            // TimeScale.
            return WaitFrames(seconds, true, token);
        }

        public static Task Wait(float seconds, bool ignoreTimeScale)
        {
            // With ignoreTimeScale the wait counts real seconds; otherwise it is the scaled wait
            // with no cancellation.
            return ignoreTimeScale ? UnscaleWait(seconds) : Wait(seconds);
        }

        /// <summary>
        /// 等待 seconds 秒真实时间（不受 TimeScale / Time.timeScale 影响）
        /// </summary>
        public static Task UnscaleWait(float seconds)
        {
            return WaitFrames(seconds, false, CancellationToken.None);
        }

        private static async Task WaitFrames(float seconds, bool scaled, CancellationToken token)
        {
            // Example: seconds = 1 and TimeScale = 0.5 at 60 fps give each frame 1/60 × 0.5 =
            // 1/120, so the wait lasts about 2 real seconds.
            float elapsed = 0f, last = Time.unscaledTime;
            // If seconds is 0.0001 or less, the loop never runs and the task completes at once
            // without waiting a frame or checking the token.
            while (elapsed < seconds - 0.0001f) // 容许浮点累加误差，免得多等一帧
            {
                // The token is checked only before each frame wait, so a cancel in the last frame
                // goes unseen once the target time is reached.
                token.ThrowIfCancellationRequested();
                // Without a context, Task.Yield would not wait for the next frame, so a short
                // delay is used instead and the elapsed time is still measured from
                // Time.unscaledTime.
                if (SynchronizationContext.Current != null)
                    await Task.Yield(); // 游戏循环下一帧继续
                else
                    await Task.Delay(1);
                float now = Time.unscaledTime;
                // TimeScale is read again every frame, so a change partway through only affects
                // the rest of the wait.
                elapsed += (now - last) * (scaled ? TimeScale : 1f);
                last = now;
            }
        }

        /// <summary>
        /// 等待补间动画完成或被 Kill
        /// </summary>
        public static async Task Wait(Tween tween)
        {
            // A null tween returns at once. IsActive ends the wait for a killed tween, and
            // IsComplete ends it for one that has finished but is still active.
            while (tween != null && tween.IsActive() && !tween.IsComplete())
            {
                if (SynchronizationContext.Current != null)
                    await Task.Yield();
                else
                    await Task.Delay(1);
            }
        }

        /// <summary>
        /// 等待 Spine 动画播完（Complete）或结束（End，被打断/清除）
        /// </summary>
        public static Task Wait(TrackEntry entry)
        {
            // With no entry, or one already complete, there is nothing to wait for.
            if (entry == null || entry.IsComplete)
                return Task.CompletedTask;
            // RunContinuationsAsynchronously keeps the awaiting code from running inside Spine's
            // event callback.
            var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Whichever of Complete, End or Dispose fires first unhooks all three, so later events
            // do not call this again; TrySetResult also ignores repeats.
            void Done(TrackEntry _)
            {
                entry.Complete -= Done;
                entry.End -= Done;
                entry.Dispose -= Done;
                tcs.TrySetResult(true);
            }
            entry.Complete += Done;
            entry.End += Done;
            entry.Dispose += Done;
            return tcs.Task;
        }

        /// <summary>
        /// 等待 Spine 事件 eventName（如 "hit"）；动画播完或结束时也结束等待
        /// </summary>
        public static Task WaitEvent(TrackEntry entry, string eventName)
        {
            if (entry == null || entry.IsComplete)
                return Task.CompletedTask;
            var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            void Finish()
            {
                entry.Event -= OnEvent;
                entry.Complete -= OnDone;
                entry.End -= OnDone;
                entry.Dispose -= OnDone;
                tcs.TrySetResult(true);
            }
            // Events with other names are ignored. Complete, End and Dispose still finish the
            // wait, so it ends even if the named event never fires.
            void OnEvent(TrackEntry _, Spine.Event e)
            {
                if (e?.Data?.Name == eventName)
                    Finish();
            }
            void OnDone(TrackEntry _) => Finish();
            entry.Event += OnEvent;
            entry.Complete += OnDone;
            entry.End += OnDone;
            entry.Dispose += OnDone;
            return tcs.Task;
        }

    }
}
