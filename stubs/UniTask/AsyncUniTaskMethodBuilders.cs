// Stand-in for UniTask's async method builders: async UniTask, UniTask<T> and UniTaskVoid methods run on the awaiting thread and resume where their awaits complete.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Cysharp.Threading.Tasks.CompilerServices
{
    public struct AsyncUniTaskMethodBuilder
    {
        private UniTaskPromise _promise;

        public static AsyncUniTaskMethodBuilder Create() => new AsyncUniTaskMethodBuilder { _promise = new UniTaskPromise() };

        public UniTask Task => new UniTask(_promise);

        public void Start<TStateMachine>(ref TStateMachine stateMachine) where TStateMachine : IAsyncStateMachine => stateMachine.MoveNext();

        public void SetStateMachine(IAsyncStateMachine stateMachine)
        {
        }

        public void SetResult() => _promise.TrySetResult();

        public void SetException(Exception exception) => _promise.TrySetException(exception);

        public void AwaitOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : INotifyCompletion where TStateMachine : IAsyncStateMachine
            => awaiter.OnCompleted(BuilderRunner.Get(_promise, ref stateMachine));

        public void AwaitUnsafeOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : ICriticalNotifyCompletion where TStateMachine : IAsyncStateMachine
            => awaiter.UnsafeOnCompleted(BuilderRunner.Get(_promise, ref stateMachine));
    }

    public struct AsyncUniTaskMethodBuilder<T>
    {
        private UniTaskPromise<T> _promise;

        public static AsyncUniTaskMethodBuilder<T> Create() => new AsyncUniTaskMethodBuilder<T> { _promise = new UniTaskPromise<T>() };

        public UniTask<T> Task => new UniTask<T>(_promise);

        public void Start<TStateMachine>(ref TStateMachine stateMachine) where TStateMachine : IAsyncStateMachine => stateMachine.MoveNext();

        public void SetStateMachine(IAsyncStateMachine stateMachine)
        {
        }

        public void SetResult(T result) => _promise.TrySetResult(result);

        public void SetException(Exception exception) => _promise.TrySetException(exception);

        public void AwaitOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : INotifyCompletion where TStateMachine : IAsyncStateMachine
            => awaiter.OnCompleted(BuilderRunner.Get(_promise, ref stateMachine));

        public void AwaitUnsafeOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : ICriticalNotifyCompletion where TStateMachine : IAsyncStateMachine
            => awaiter.UnsafeOnCompleted(BuilderRunner.Get(_promise, ref stateMachine));
    }

    public struct AsyncUniTaskVoidMethodBuilder
    {
        private UniTaskPromise _promise;

        public static AsyncUniTaskVoidMethodBuilder Create() => new AsyncUniTaskVoidMethodBuilder { _promise = new UniTaskPromise() };

        public UniTaskVoid Task => default;

        public void Start<TStateMachine>(ref TStateMachine stateMachine) where TStateMachine : IAsyncStateMachine => stateMachine.MoveNext();

        public void SetStateMachine(IAsyncStateMachine stateMachine)
        {
        }

        public void SetResult() => _promise.TrySetResult();

        public void SetException(Exception exception)
        {
            _promise.MarkObserved();
            _promise.TrySetException(exception);
            if (!(exception is OperationCanceledException))
            {
                Debug.LogException(exception);
            }
        }

        public void AwaitOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : INotifyCompletion where TStateMachine : IAsyncStateMachine
            => awaiter.OnCompleted(BuilderRunner.Get(_promise, ref stateMachine));

        public void AwaitUnsafeOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : ICriticalNotifyCompletion where TStateMachine : IAsyncStateMachine
            => awaiter.UnsafeOnCompleted(BuilderRunner.Get(_promise, ref stateMachine));
    }

    internal static class BuilderRunner
    {
        /// <summary>Boxes the state machine once, on its first await; later awaits resume the same box.</summary>
        public static Action Get<TStateMachine>(UniTaskPromise promise, ref TStateMachine stateMachine) where TStateMachine : IAsyncStateMachine
        {
            if (promise._runner == null)
            {
                IAsyncStateMachine boxed = stateMachine;
                promise._runner = boxed.MoveNext;
            }

            return promise._runner;
        }
    }
}
