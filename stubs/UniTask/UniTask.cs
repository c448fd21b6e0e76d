// Stand-in for UniTask (Cysharp.Threading.Tasks): thin wrappers over System.Threading.Tasks.Task, timed on the engine's frame loop.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace Cysharp.Threading.Tasks
{
    /// <summary>
    /// Gives async code a UniTask that awaits an ordinary Task, and a UniTaskVoid whose method runs
    /// on the built-in task builder. Delay hands its wait to FrameTimers, whose list is counted
    /// down on each EngineLoop.FrameUpdate, so a delay ends only as frames are run. Unlike UniTask,
    /// Delay ignores delayTiming, and this enum lacks UniTask's Last* timings.
    /// </summary>
    public enum PlayerLoopTiming { Initialization, EarlyUpdate, FixedUpdate, PreUpdate, Update, PreLateUpdate, PostLateUpdate, TimeUpdate }

    /// <summary>An awaitable that wraps a Task.</summary>
    public readonly struct UniTask
    {
        private readonly Task task;
        public UniTask(Task task) { this.task = task; }
        public TaskAwaiter GetAwaiter() => (task ?? Task.CompletedTask).GetAwaiter();

        /// <summary>Completes after the given game time (scaled by Time.timeScale unless ignoreTimeScale), checked once a frame.</summary>
        public static UniTask Delay(TimeSpan delayTimeSpan, bool ignoreTimeScale = false, PlayerLoopTiming delayTiming = PlayerLoopTiming.Update,
            CancellationToken cancellationToken = default, bool cancelImmediately = false)
            => new UniTask(FrameTimers.Wait((float)delayTimeSpan.TotalSeconds, ignoreTimeScale, cancellationToken, cancelImmediately));
    }

    /// <summary>The result of an `async UniTaskVoid` method: it runs by itself; Forget only says nobody awaits it.</summary>
    [AsyncMethodBuilder(typeof(AsyncUniTaskVoidMethodBuilder))]
    public readonly struct UniTaskVoid
    {
        public void Forget() { }
    }

    /// <summary>Runs an `async UniTaskVoid` method; an exception escaping it is logged (a cancellation is not), as UniTask does.</summary>
    public struct AsyncUniTaskVoidMethodBuilder
    {
        private AsyncTaskMethodBuilder inner;
        public static AsyncUniTaskVoidMethodBuilder Create() => new AsyncUniTaskVoidMethodBuilder { inner = AsyncTaskMethodBuilder.Create() };
        public UniTaskVoid Task => default;
        public void Start<TStateMachine>(ref TStateMachine stateMachine) where TStateMachine : IAsyncStateMachine => inner.Start(ref stateMachine);
        public void SetStateMachine(IAsyncStateMachine stateMachine) => inner.SetStateMachine(stateMachine);
        public void SetResult() => inner.SetResult();
        public void SetException(Exception exception)
        {
            if (!(exception is OperationCanceledException)) UnityEngine.Debug.LogException(exception);
            inner.SetResult();
        }
        public void AwaitOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : INotifyCompletion where TStateMachine : IAsyncStateMachine
            => inner.AwaitOnCompleted(ref awaiter, ref stateMachine);
        public void AwaitUnsafeOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : ICriticalNotifyCompletion where TStateMachine : IAsyncStateMachine
            => inner.AwaitUnsafeOnCompleted(ref awaiter, ref stateMachine);
    }

    /// <summary>Timers counted down on UnityEngine.EngineLoop.FrameUpdate with Time.deltaTime (or unscaledDeltaTime).</summary>
    internal static class FrameTimers
    {
        private class Timer
        {
            public float Left;
            public bool Unscaled;
            public CancellationToken Token;
            public TaskCompletionSource<bool> Done;
        }

        private static readonly List<Timer> timers = new List<Timer>();

        static FrameTimers() { UnityEngine.EngineLoop.FrameUpdate += Tick; }

        public static Task Wait(float seconds, bool unscaled, CancellationToken token, bool cancelImmediately)
        {
            if (token.IsCancellationRequested) return Task.FromCanceled(token);
            var t = new Timer { Left = seconds, Unscaled = unscaled, Token = token, Done = new TaskCompletionSource<bool>() };
            if (cancelImmediately && token.CanBeCanceled) token.Register(() => t.Done.TrySetCanceled(token));
            timers.Add(t);
            return t.Done.Task;
        }

        private static void Tick()
        {
            foreach (var t in timers.ToArray())
            {
                if (t.Done.Task.IsCompleted) { timers.Remove(t); continue; }
                if (t.Token.IsCancellationRequested) { timers.Remove(t); t.Done.TrySetCanceled(t.Token); continue; }
                t.Left -= t.Unscaled ? UnityEngine.Time.unscaledDeltaTime : UnityEngine.Time.deltaTime;
                if (t.Left <= 1e-5f) { timers.Remove(t); t.Done.TrySetResult(true); }
            }
        }
    }
}
