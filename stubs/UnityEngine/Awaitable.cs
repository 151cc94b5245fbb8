// Stand-in for UnityEngine.Awaitable: async methods returning it, and its waits completed by EngineLoop on the main thread.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine
{
    [AsyncMethodBuilder(typeof(AwaitableAsyncMethodBuilder))]
    public class Awaitable
    {
        private readonly object _lock = new object();
        private List<Action> _continuations = new List<Action>();
        private Exception _exception;
        internal Action _runner;

        public bool IsCompleted { get; private set; }

        public Awaiter GetAwaiter() => new Awaiter(this);

        public void Cancel() => TrySetException(new OperationCanceledException());

        internal bool TrySetResult() => Finish(null);

        internal bool TrySetException(Exception exception) => Finish(exception);

        private bool Finish(Exception exception)
        {
            List<Action> continuations;
            lock (_lock)
            {
                if (IsCompleted)
                {
                    return false;
                }

                _exception = exception;
                IsCompleted = true;
                continuations = _continuations;
                _continuations = null;
            }

            if (exception != null && !(exception is OperationCanceledException) && continuations.Count == 0)
            {
                Debug.LogException(exception);
            }

            foreach (Action continuation in continuations)
            {
                continuation();
            }

            return true;
        }

        internal void OnCompleted(Action continuation)
        {
            lock (_lock)
            {
                if (!IsCompleted)
                {
                    _continuations.Add(continuation);
                    return;
                }
            }

            continuation();
        }

        internal void GetResult()
        {
            if (_exception != null)
            {
                throw _exception;
            }
        }

        public static Awaitable NextFrameAsync(CancellationToken cancellationToken = default)
            => Wait(EngineLoop.UpdatePhase, null, cancellationToken);

        public static Awaitable EndOfFrameAsync(CancellationToken cancellationToken = default)
            => Wait(EngineLoop.EndPhase, null, cancellationToken);

        public static Awaitable FixedUpdateAsync(CancellationToken cancellationToken = default)
            => Wait(EngineLoop.FixedPhase, null, cancellationToken);

        public static Awaitable WaitForSecondsAsync(float seconds, CancellationToken cancellationToken = default)
        {
            float until = Time.time + seconds;
            return Wait(EngineLoop.UpdatePhase, () => Time.time + 1e-4f >= until, cancellationToken);
        }

        public static Awaitable FromAsyncOperation(AsyncOperation operation, CancellationToken cancellationToken = default)
            => Wait(EngineLoop.UpdatePhase, () => operation.isDone, cancellationToken);

        public static Awaitable MainThreadAsync()
        {
            var awaitable = new Awaitable();
            if (EngineLoop.IsMainThread)
            {
                awaitable.TrySetResult();
            }
            else
            {
                EngineLoop.Context.Post(_ => awaitable.TrySetResult(), null);
            }

            return awaitable;
        }

        public static Awaitable BackgroundThreadAsync()
        {
            var awaitable = new Awaitable();
            Task.Run(() => awaitable.TrySetResult());
            return awaitable;
        }

        private static Awaitable Wait(int phase, Func<bool> ready, CancellationToken cancellationToken)
        {
            var awaitable = new Awaitable();
            if (cancellationToken.IsCancellationRequested)
            {
                awaitable.TrySetException(new OperationCanceledException(cancellationToken));
                return awaitable;
            }

            if (cancellationToken.CanBeCanceled)
            {
                cancellationToken.Register(() => EngineLoop.Context.Post(_ => awaitable.TrySetException(new OperationCanceledException(cancellationToken)), null));
            }

            EngineLoop.Schedule(() => awaitable.TrySetResult(), phase, () => awaitable.IsCompleted || ready == null || ready());
            return awaitable;
        }

        public readonly struct Awaiter : ICriticalNotifyCompletion
        {
            private readonly Awaitable _awaitable;

            internal Awaiter(Awaitable awaitable) => _awaitable = awaitable;

            public bool IsCompleted => _awaitable.IsCompleted;

            public void OnCompleted(Action continuation) => _awaitable.OnCompleted(continuation);

            public void UnsafeOnCompleted(Action continuation) => _awaitable.OnCompleted(continuation);

            public void GetResult() => _awaitable.GetResult();
        }
    }

    public static class AsyncOperationAwaitableExtensions
    {
        /// <summary>Awaiting an AsyncOperation (e.g. a web request's) resumes in the update after it is done.</summary>
        public static Awaitable.Awaiter GetAwaiter(this AsyncOperation op) => Awaitable.FromAsyncOperation(op).GetAwaiter();
    }

    public struct AwaitableAsyncMethodBuilder
    {
        private Awaitable _awaitable;

        public static AwaitableAsyncMethodBuilder Create() => new AwaitableAsyncMethodBuilder { _awaitable = new Awaitable() };

        public Awaitable Task => _awaitable;

        public void Start<TStateMachine>(ref TStateMachine stateMachine) where TStateMachine : IAsyncStateMachine => stateMachine.MoveNext();

        public void SetStateMachine(IAsyncStateMachine stateMachine)
        {
        }

        public void SetResult() => _awaitable.TrySetResult();

        public void SetException(Exception exception) => _awaitable.TrySetException(exception);

        public void AwaitOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : INotifyCompletion where TStateMachine : IAsyncStateMachine
            => awaiter.OnCompleted(Runner(ref stateMachine));

        public void AwaitUnsafeOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : ICriticalNotifyCompletion where TStateMachine : IAsyncStateMachine
            => awaiter.UnsafeOnCompleted(Runner(ref stateMachine));

        private Action Runner<TStateMachine>(ref TStateMachine stateMachine) where TStateMachine : IAsyncStateMachine
        {
            if (_awaitable._runner == null)
            {
                IAsyncStateMachine boxed = stateMachine;
                _awaitable._runner = boxed.MoveNext;
            }

            return _awaitable._runner;
        }
    }
}
