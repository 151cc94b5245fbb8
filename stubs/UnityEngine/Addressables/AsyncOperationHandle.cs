// Stand-in for UnityEngine.ResourceManagement.AsyncOperations: operation handles (yieldable, awaitable through Task and UniTask), their status and download status.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public enum AsyncOperationStatus
    {
        None,
        Succeeded,
        Failed
    }

    public struct DownloadStatus
    {
        public long TotalBytes;
        public long DownloadedBytes;
        public bool IsDone;

        public float Percent => TotalBytes > 0 ? (float)DownloadedBytes / TotalBytes : (IsDone ? 1f : 0f);
    }

    /// <summary>The state behind a handle: outcome, progress and the Completed callbacks.</summary>
    internal abstract class ResourceOperation
    {
        private readonly List<Delegate> _completed = new List<Delegate>();

        public string DebugName { get; set; } = "";

        public AsyncOperationStatus Status { get; private set; }

        public bool IsDone { get; private set; }

        public float PercentComplete { get; set; }

        public Exception OperationException { get; private set; }

        public long TotalBytes { get; set; }

        public long DownloadedBytes { get; set; }

        public bool Released { get; set; }

        /// <summary>Completes the operation now; WaitForCompletion runs it instead of waiting for a later frame.</summary>
        public Action Load { get; set; }

        public abstract object ResultObject { get; }

        public DownloadStatus GetDownloadStatus()
            => new DownloadStatus { TotalBytes = TotalBytes, DownloadedBytes = IsDone && Status == AsyncOperationStatus.Succeeded ? TotalBytes : DownloadedBytes, IsDone = IsDone };

        /// <summary>Adds a Completed callback; on an operation that is already done it runs on the next frame, as the ResourceManager defers it.</summary>
        public void AddCompleted(Delegate callback)
        {
            if (callback == null)
            {
                return;
            }

            _completed.Add(callback);
            if (IsDone)
            {
                EngineLoop.Schedule(() =>
                {
                    if (_completed.Remove(callback))
                    {
                        Invoke(callback);
                    }
                });
            }
        }

        public void RemoveCompleted(Delegate callback) => _completed.Remove(callback);

        protected void Finish(bool success, Exception exception)
        {
            if (IsDone)
            {
                return;
            }

            Status = success ? AsyncOperationStatus.Succeeded : AsyncOperationStatus.Failed;
            OperationException = success ? null : exception ?? new Exception("Operation failed");
            PercentComplete = 1f;
            IsDone = true;
            if (!success)
            {
                Debug.LogException(OperationException);
            }

            OnFinished();
            List<Delegate> callbacks = new List<Delegate>(_completed);
            _completed.Clear();
            foreach (Delegate callback in callbacks)
            {
                Invoke(callback);
            }
        }

        protected virtual void OnFinished()
        {
        }

        protected abstract void InvokeTyped(Delegate callback);

        private void Invoke(Delegate callback)
        {
            try
            {
                InvokeTyped(callback);
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }

        internal void EnsureValid()
        {
            if (Released)
            {
                throw new Exception("Attempting to use an invalid operation handle");
            }
        }
    }

    internal sealed class ResourceOperation<T> : ResourceOperation
    {
        private TaskCompletionSource<T> _task;

        public T Result { get; private set; }

        public override object ResultObject => Result;

        public Task<T> Task
        {
            get
            {
                if (IsDone)
                {
                    return System.Threading.Tasks.Task.FromResult(Result);
                }

                _task ??= new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
                return _task.Task;
            }
        }

        public void Succeed(T result)
        {
            Result = result;
            Finish(true, null);
        }

        public void Fail(Exception exception, T result = default)
        {
            Result = result;
            Finish(false, exception);
        }

        protected override void OnFinished() => _task?.TrySetResult(Result);

        protected override void InvokeTyped(Delegate callback)
        {
            switch (callback)
            {
                case Action<AsyncOperationHandle<T>> typed:
                    typed(new AsyncOperationHandle<T>(this));
                    break;
                case Action<AsyncOperationHandle> untyped:
                    untyped(new AsyncOperationHandle(this));
                    break;
            }
        }
    }

    public struct AsyncOperationHandle<TObject> : IEnumerator, IEquatable<AsyncOperationHandle<TObject>>
    {
        internal readonly ResourceOperation<TObject> _operation;

        internal AsyncOperationHandle(ResourceOperation<TObject> operation) => _operation = operation;

        private ResourceOperation<TObject> Operation
        {
            get
            {
                if (_operation == null)
                {
                    throw new Exception("Attempting to use an invalid operation handle");
                }

                _operation.EnsureValid();
                return _operation;
            }
        }

        public bool IsDone => !IsValid() || _operation.IsDone;

        public float PercentComplete => Operation.PercentComplete;

        public AsyncOperationStatus Status => Operation.Status;

        public TObject Result => Operation.Result;

        public Exception OperationException => Operation.OperationException;

        public string DebugName => _operation == null ? "InvalidHandle" : _operation.DebugName;

        public Task<TObject> Task => Operation.Task;

        public event Action<AsyncOperationHandle<TObject>> Completed
        {
            add => Operation.AddCompleted(value);
            remove => Operation.RemoveCompleted(value);
        }

        public bool IsValid() => _operation != null && !_operation.Released;

        public DownloadStatus GetDownloadStatus() => Operation.GetDownloadStatus();

        public TObject WaitForCompletion()
        {
            if (!Operation.IsDone)
            {
                Operation.Load?.Invoke();
            }

            return Result;
        }

        public void Release() => Operation.Released = true;

        object IEnumerator.Current => Result;

        bool IEnumerator.MoveNext() => !IsDone;

        void IEnumerator.Reset()
        {
        }

        public static implicit operator AsyncOperationHandle(AsyncOperationHandle<TObject> handle) => new AsyncOperationHandle(handle._operation);

        public bool Equals(AsyncOperationHandle<TObject> other) => ReferenceEquals(_operation, other._operation);

        public override bool Equals(object obj) => obj is AsyncOperationHandle<TObject> other && Equals(other);

        public override int GetHashCode() => _operation?.GetHashCode() ?? 0;
    }

    public struct AsyncOperationHandle : IEnumerator, IEquatable<AsyncOperationHandle>
    {
        internal readonly ResourceOperation _operation;

        internal AsyncOperationHandle(ResourceOperation operation) => _operation = operation;

        private ResourceOperation Operation
        {
            get
            {
                if (_operation == null)
                {
                    throw new Exception("Attempting to use an invalid operation handle");
                }

                _operation.EnsureValid();
                return _operation;
            }
        }

        public bool IsDone => !IsValid() || _operation.IsDone;

        public float PercentComplete => Operation.PercentComplete;

        public AsyncOperationStatus Status => Operation.Status;

        public object Result => Operation.ResultObject;

        public Exception OperationException => Operation.OperationException;

        public string DebugName => _operation == null ? "InvalidHandle" : _operation.DebugName;

        public event Action<AsyncOperationHandle> Completed
        {
            add => Operation.AddCompleted(value);
            remove => Operation.RemoveCompleted(value);
        }

        public bool IsValid() => _operation != null && !_operation.Released;

        public DownloadStatus GetDownloadStatus() => Operation.GetDownloadStatus();

        public void Release() => Operation.Released = true;

        public AsyncOperationHandle<T> Convert<T>()
        {
            if (!(_operation is ResourceOperation<T> typed))
            {
                throw new Exception($"Unable to convert handle to type {typeof(T)}");
            }

            return new AsyncOperationHandle<T>(typed);
        }

        object IEnumerator.Current => Result;

        bool IEnumerator.MoveNext() => !IsDone;

        void IEnumerator.Reset()
        {
        }

        public bool Equals(AsyncOperationHandle other) => ReferenceEquals(_operation, other._operation);

        public override bool Equals(object obj) => obj is AsyncOperationHandle other && Equals(other);

        public override int GetHashCode() => _operation?.GetHashCode() ?? 0;
    }
}
