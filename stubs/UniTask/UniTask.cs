// Stand-in for Cysharp UniTask: UniTask, UniTask<T> and UniTaskVoid over a small promise whose continuations resume on the player loop's main thread.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Threading;
using UnityEngine;

namespace Cysharp.Threading.Tasks
{
    public enum UniTaskStatus
    {
        Pending = 0,
        Succeeded = 1,
        Faulted = 2,
        Canceled = 3
    }

    public enum PlayerLoopTiming
    {
        Initialization = 0,
        LastInitialization = 1,
        EarlyUpdate = 2,
        LastEarlyUpdate = 3,
        FixedUpdate = 4,
        LastFixedUpdate = 5,
        PreUpdate = 6,
        LastPreUpdate = 7,
        Update = 8,
        LastUpdate = 9,
        PreLateUpdate = 10,
        LastPreLateUpdate = 11,
        PostLateUpdate = 12,
        LastPostLateUpdate = 13
    }

    /// <summary>The state of one UniTask: its outcome and the continuations waiting for it.</summary>
    internal class UniTaskPromise
    {
        private readonly object _lock = new object();
        private List<Action> _continuations = new List<Action>();
        private ExceptionDispatchInfo _exception;
        private bool _observed;
        internal Action _runner;

        public UniTaskStatus Status { get; private set; }

        public bool IsCompleted => Status != UniTaskStatus.Pending;

        public bool TrySetResult() => Finish(UniTaskStatus.Succeeded, null, null);

        public bool TrySetException(Exception exception)
        {
            if (exception is OperationCanceledException canceled)
            {
                return TrySetCanceled(canceled);
            }

            return Finish(UniTaskStatus.Faulted, exception, null);
        }

        public bool TrySetCanceled(CancellationToken cancellationToken = default)
            => TrySetCanceled(new OperationCanceledException(cancellationToken));

        public bool TrySetCanceled(OperationCanceledException exception) => Finish(UniTaskStatus.Canceled, exception, null);

        protected bool Finish(UniTaskStatus status, Exception exception, Action storeResult)
        {
            List<Action> continuations;
            lock (_lock)
            {
                if (IsCompleted)
                {
                    return false;
                }

                storeResult?.Invoke();
                _exception = exception == null ? null : ExceptionDispatchInfo.Capture(exception);
                Status = status;
                continuations = _continuations;
                _continuations = null;
            }

            if (status == UniTaskStatus.Faulted && continuations.Count == 0)
            {
                // Like UniTask's unobserved-exception report: logged unless something awaits the task before the frame ends.
                EngineLoop.Schedule(ReportIfUnobserved, EngineLoop.EndPhase);
            }

            if (continuations.Count == 0)
            {
                return true;
            }

            if (EngineLoop.IsMainThread)
            {
                RunAll(continuations);
            }
            else
            {
                EngineLoop.Context.Post(_ => RunAll(continuations), null);
            }

            return true;
        }

        private static void RunAll(List<Action> continuations)
        {
            foreach (Action continuation in continuations)
            {
                try
                {
                    continuation();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
        }

        private void ReportIfUnobserved()
        {
            if (!_observed && _exception != null)
            {
                _observed = true;
                Debug.LogException(_exception.SourceException);
            }
        }

        public void OnCompleted(Action continuation)
        {
            lock (_lock)
            {
                _observed = true;
                if (!IsCompleted)
                {
                    _continuations.Add(continuation);
                    return;
                }
            }

            continuation();
        }

        public void ThrowIfNotSucceeded()
        {
            _observed = true;
            if (Status == UniTaskStatus.Pending)
            {
                throw new InvalidOperationException("The UniTask has not completed yet.");
            }

            _exception?.Throw();
        }

        internal void MarkObserved() => _observed = true;
    }

    internal sealed class UniTaskPromise<T> : UniTaskPromise
    {
        private T _result;

        public bool TrySetResult(T result) => Finish(UniTaskStatus.Succeeded, null, () => _result = result);

        public T GetResult()
        {
            ThrowIfNotSucceeded();
            return _result;
        }
    }

    [AsyncMethodBuilder(typeof(CompilerServices.AsyncUniTaskMethodBuilder))]
    public readonly partial struct UniTask
    {
        internal readonly UniTaskPromise _promise;

        internal UniTask(UniTaskPromise promise) => _promise = promise;

        public UniTaskStatus Status => _promise?.Status ?? UniTaskStatus.Succeeded;

        public Awaiter GetAwaiter() => new Awaiter(this);

        public readonly struct Awaiter : ICriticalNotifyCompletion
        {
            private readonly UniTask _task;

            internal Awaiter(UniTask task) => _task = task;

            public bool IsCompleted => _task.Status != UniTaskStatus.Pending;

            public void GetResult() => _task._promise?.ThrowIfNotSucceeded();

            public void OnCompleted(Action continuation)
            {
                if (_task._promise == null)
                {
                    continuation();
                }
                else
                {
                    _task._promise.OnCompleted(continuation);
                }
            }

            public void UnsafeOnCompleted(Action continuation) => OnCompleted(continuation);
        }
    }

    [AsyncMethodBuilder(typeof(CompilerServices.AsyncUniTaskMethodBuilder<>))]
    public readonly struct UniTask<T>
    {
        internal readonly UniTaskPromise<T> _promise;
        private readonly T _result;

        public UniTask(T result)
        {
            _promise = null;
            _result = result;
        }

        internal UniTask(UniTaskPromise<T> promise)
        {
            _promise = promise;
            _result = default;
        }

        public UniTaskStatus Status => _promise?.Status ?? UniTaskStatus.Succeeded;

        public Awaiter GetAwaiter() => new Awaiter(this);

        public static implicit operator UniTask(UniTask<T> task) => new UniTask(task._promise);

        internal T Result => _promise == null ? _result : _promise.GetResult();

        public readonly struct Awaiter : ICriticalNotifyCompletion
        {
            private readonly UniTask<T> _task;

            internal Awaiter(UniTask<T> task) => _task = task;

            public bool IsCompleted => _task.Status != UniTaskStatus.Pending;

            public T GetResult() => _task.Result;

            public void OnCompleted(Action continuation)
            {
                if (_task._promise == null)
                {
                    continuation();
                }
                else
                {
                    _task._promise.OnCompleted(continuation);
                }
            }

            public void UnsafeOnCompleted(Action continuation) => OnCompleted(continuation);
        }
    }

    [AsyncMethodBuilder(typeof(CompilerServices.AsyncUniTaskVoidMethodBuilder))]
    public readonly struct UniTaskVoid
    {
        public void Forget()
        {
        }
    }
}
