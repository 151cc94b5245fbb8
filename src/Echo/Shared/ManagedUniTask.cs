using System;
using System.Threading;
using System.Threading.Tasks;
using Cysharp.Threading.Tasks;
using UnityEngine;

namespace Echo.Shared
{
    /// <summary>
    /// A cancellable <see cref="UniTask"/> made from a function: it can be started, checked for being active,
    /// cancelled and awaited. Starting it again while it is active cancels the running one first.
    /// The default value has no function and is never active.
    /// </summary>
    public readonly struct ManagedUniTask
    {
        private readonly ManagedUniTaskRunner _runner;
        private readonly Func<CancellationToken, UniTask> _function;

        private ManagedUniTask(Func<CancellationToken, UniTask> function)
        {
            _runner = new ManagedUniTaskRunner();
            _function = function;
        }

        public bool IsActive => _runner != null && _runner.IsActive;

        public static ManagedUniTask FromFunction(Func<CancellationToken, UniTask> function)
        {
            return new ManagedUniTask(function);
        }

        public void Start(CancellationToken cancellationToken)
        {
            _runner?.Start(_function, cancellationToken);
        }

        public void Cancel()
        {
            _runner?.Cancel();
        }

        /// <summary>
        /// Cancels the task if it is active.
        /// </summary>
        /// <returns>Whether the task was active.</returns>
        public bool CancelIfActive() => _runner != null && _runner.Cancel();

        /// <summary>
        /// Completes when the task that is running now has ended (at once when none is).
        /// </summary>
        public UniTask WaitForCompletionAsync()
        {
            return _runner == null ? UniTask.CompletedTask : _runner.WaitForCompletionAsync();
        }
    }

    /// <summary>
    /// A <see cref="ManagedUniTask"/> whose function takes an argument, given when it is made or when it is started.
    /// </summary>
    public readonly struct ManagedUniTask<T>
    {
        private readonly ManagedUniTaskRunner _runner;
        private readonly Func<T, CancellationToken, UniTask> _function;
        private readonly T _argument;

        private ManagedUniTask(Func<T, CancellationToken, UniTask> function, T argument)
        {
            _runner = new ManagedUniTaskRunner();
            _function = function;
            _argument = argument;
        }

        public bool IsActive => _runner != null && _runner.IsActive;

        public static ManagedUniTask<T> FromFunction(Func<T, CancellationToken, UniTask> function, T argument = default)
        {
            return new ManagedUniTask<T>(function, argument);
        }

        public void Start(CancellationToken cancellationToken)
        {
            Start(_argument, cancellationToken);
        }

        public void Start(T argument, CancellationToken cancellationToken)
        {
            Func<T, CancellationToken, UniTask> function = _function;
            _runner?.Start(token => function(argument, token), cancellationToken);
        }

        public void Cancel()
        {
            _runner?.Cancel();
        }

        /// <inheritdoc cref="ManagedUniTask.CancelIfActive"/>
        public bool CancelIfActive() => _runner != null && _runner.Cancel();

        /// <inheritdoc cref="ManagedUniTask.WaitForCompletionAsync"/>
        public UniTask WaitForCompletionAsync()
        {
            return _runner == null ? UniTask.CompletedTask : _runner.WaitForCompletionAsync();
        }
    }

    /// <summary>
    /// Runs the function of a managed task, one run at a time.
    /// </summary>
    internal sealed class ManagedUniTaskRunner
    {
        private CancellationTokenSource _cancellationTokenSource;
        private TaskCompletionSource<bool> _completion;

        public bool IsActive => _cancellationTokenSource != null;

        public void Start(Func<CancellationToken, UniTask> function, CancellationToken cancellationToken)
        {
            Cancel();

            var cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            var completion = new TaskCompletionSource<bool>();
            _cancellationTokenSource = cancellationTokenSource;
            _completion = completion;

            Run(function, cancellationTokenSource, completion);
        }

        /// <returns>Whether a run was active.</returns>
        public bool Cancel()
        {
            CancellationTokenSource cancellationTokenSource = _cancellationTokenSource;
            if (cancellationTokenSource == null)
            {
                return false;
            }

            _cancellationTokenSource = null;
            cancellationTokenSource.Cancel();
            return true;
        }

        public UniTask WaitForCompletionAsync()
        {
            return _completion == null ? UniTask.CompletedTask : ((Task)_completion.Task).AsUniTask();
        }

        private async void Run(Func<CancellationToken, UniTask> function, CancellationTokenSource cancellationTokenSource,
            TaskCompletionSource<bool> completion)
        {
            try
            {
                await function(cancellationTokenSource.Token);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception exception)
            {
                Debug.LogException(exception);
            }
            finally
            {
                if (_cancellationTokenSource == cancellationTokenSource)
                {
                    _cancellationTokenSource = null;
                }

                cancellationTokenSource.Dispose();
                completion.TrySetResult(true);
            }
        }
    }
}
