// Stand-in for UniTask's task conversions (AsUniTask, AsTask, Forget) and UniTaskCompletionSource.
using System;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace Cysharp.Threading.Tasks
{
    public static class UniTaskExtensions
    {
        /// <summary>Continues on the main thread (the synchronization context of the player loop) when the task ends.</summary>
        public static UniTask AsUniTask(this Task task, bool useCurrentSynchronizationContext = true)
        {
            var promise = new UniTaskPromise();
            task.ContinueWith(t => Settle(promise, t, () => promise.TrySetResult()), TaskContinuationOptions.ExecuteSynchronously);
            return new UniTask(promise);
        }

        public static UniTask<T> AsUniTask<T>(this Task<T> task, bool useCurrentSynchronizationContext = true)
        {
            var promise = new UniTaskPromise<T>();
            task.ContinueWith(t => Settle(promise, t, () => promise.TrySetResult(t.Result)), TaskContinuationOptions.ExecuteSynchronously);
            return new UniTask<T>(promise);
        }

        public static Task AsTask(this UniTask task)
        {
            var source = new TaskCompletionSource<bool>();
            UniTask.Awaiter awaiter = task.GetAwaiter();
            awaiter.OnCompleted(() =>
            {
                try
                {
                    awaiter.GetResult();
                    source.TrySetResult(true);
                }
                catch (OperationCanceledException e)
                {
                    source.TrySetCanceled(e.CancellationToken);
                }
                catch (Exception e)
                {
                    source.TrySetException(e);
                }
            });
            return source.Task;
        }

        public static Task<T> AsTask<T>(this UniTask<T> task)
        {
            var source = new TaskCompletionSource<T>();
            UniTask<T>.Awaiter awaiter = task.GetAwaiter();
            awaiter.OnCompleted(() =>
            {
                try
                {
                    source.TrySetResult(awaiter.GetResult());
                }
                catch (OperationCanceledException e)
                {
                    source.TrySetCanceled(e.CancellationToken);
                }
                catch (Exception e)
                {
                    source.TrySetException(e);
                }
            });
            return source.Task;
        }

        /// <summary>Runs the task without awaiting it; an exception other than cancellation is logged, as UniTask reports it.</summary>
        public static void Forget(this UniTask task)
        {
            UniTask.Awaiter awaiter = task.GetAwaiter();
            awaiter.OnCompleted(() => LogFailure(() => awaiter.GetResult()));
        }

        public static void Forget<T>(this UniTask<T> task)
        {
            UniTask<T>.Awaiter awaiter = task.GetAwaiter();
            awaiter.OnCompleted(() => LogFailure(() => awaiter.GetResult()));
        }

        private static void LogFailure(Action getResult)
        {
            try
            {
                getResult();
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }

        private static void Settle(UniTaskPromise promise, Task task, Action setResult)
        {
            if (task.IsCanceled)
            {
                promise.TrySetCanceled();
            }
            else if (task.IsFaulted)
            {
                Exception exception = task.Exception.InnerExceptions.Count == 1 ? task.Exception.InnerException : task.Exception;
                promise.TrySetException(exception);
            }
            else
            {
                setResult();
            }
        }
    }

    public class UniTaskCompletionSource
    {
        private readonly UniTaskPromise _promise = new UniTaskPromise();

        public UniTask Task => new UniTask(_promise);

        public bool TrySetResult() => _promise.TrySetResult();

        public bool TrySetException(Exception exception) => _promise.TrySetException(exception);

        public bool TrySetCanceled(CancellationToken cancellationToken = default) => _promise.TrySetCanceled(cancellationToken);
    }

    public class UniTaskCompletionSource<T>
    {
        private readonly UniTaskPromise<T> _promise = new UniTaskPromise<T>();

        public UniTask<T> Task => new UniTask<T>(_promise);

        public bool TrySetResult(T result) => _promise.TrySetResult(result);

        public bool TrySetException(Exception exception) => _promise.TrySetException(exception);

        public bool TrySetCanceled(CancellationToken cancellationToken = default) => _promise.TrySetCanceled(cancellationToken);
    }
}
