// Stand-in for UniTask's static factory: completed tasks, frame and time waits on the player loop (its Time clock), conditions, WhenAll and the main-thread switch.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using UnityEngine;

namespace Cysharp.Threading.Tasks
{
    public readonly partial struct UniTask
    {
        public static readonly UniTask CompletedTask = new UniTask(null);

        public static UniTask<T> FromResult<T>(T value) => new UniTask<T>(value);

        public static UniTask FromException(Exception exception)
        {
            var promise = new UniTaskPromise();
            promise.TrySetException(exception);
            return new UniTask(promise);
        }

        public static UniTask<T> FromException<T>(Exception exception)
        {
            var promise = new UniTaskPromise<T>();
            promise.TrySetException(exception);
            return new UniTask<T>(promise);
        }

        public static UniTask FromCanceled(CancellationToken cancellationToken = default)
        {
            var promise = new UniTaskPromise();
            promise.TrySetCanceled(cancellationToken);
            return new UniTask(promise);
        }

        public static UniTask<T> FromCanceled<T>(CancellationToken cancellationToken = default)
        {
            var promise = new UniTaskPromise<T>();
            promise.TrySetCanceled(cancellationToken);
            return new UniTask<T>(promise);
        }

        public static UniTask Yield() => Yield(PlayerLoopTiming.Update, CancellationToken.None);

        public static UniTask Yield(CancellationToken cancellationToken) => Yield(PlayerLoopTiming.Update, cancellationToken);

        public static UniTask Yield(PlayerLoopTiming timing, CancellationToken cancellationToken = default)
            => WaitOnLoop(timing, cancellationToken, null);

        public static UniTask NextFrame(CancellationToken cancellationToken = default) => NextFrame(PlayerLoopTiming.Update, cancellationToken);

        public static UniTask NextFrame(PlayerLoopTiming timing, CancellationToken cancellationToken = default)
        {
            int frame = Time.frameCount;
            return WaitOnLoop(timing, cancellationToken, () => Time.frameCount > frame);
        }

        public static UniTask DelayFrame(int delayFrameCount, PlayerLoopTiming delayTiming = PlayerLoopTiming.Update, CancellationToken cancellationToken = default)
        {
            if (delayFrameCount < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(delayFrameCount), "Delay does not allow minus delayFrameCount. delayFrameCount:" + delayFrameCount);
            }

            int until = Time.frameCount + delayFrameCount;
            return WaitOnLoop(delayTiming, cancellationToken, () => Time.frameCount >= until);
        }

        public static UniTask Delay(int millisecondsDelay, bool ignoreTimeScale = false, PlayerLoopTiming delayTiming = PlayerLoopTiming.Update, CancellationToken cancellationToken = default)
            => Delay(TimeSpan.FromMilliseconds(millisecondsDelay), ignoreTimeScale, delayTiming, cancellationToken);

        public static UniTask Delay(TimeSpan delayTimeSpan, bool ignoreTimeScale = false, PlayerLoopTiming delayTiming = PlayerLoopTiming.Update, CancellationToken cancellationToken = default)
        {
            if (delayTimeSpan < TimeSpan.Zero)
            {
                throw new ArgumentOutOfRangeException(nameof(delayTimeSpan), "Delay does not allow minus delayTimeSpan. delayTimeSpan:" + delayTimeSpan);
            }

            float seconds = (float)delayTimeSpan.TotalSeconds;
            Func<float> clock = ignoreTimeScale ? (Func<float>)(() => Time.unscaledTime) : () => Time.time;
            float until = clock() + seconds;
            return WaitOnLoop(delayTiming, cancellationToken, () => clock() + 1e-4f >= until);
        }

        public static UniTask WaitUntil(Func<bool> predicate, PlayerLoopTiming timing = PlayerLoopTiming.Update, CancellationToken cancellationToken = default)
            => WaitOnLoop(timing, cancellationToken, predicate);

        public static UniTask WaitUntil<T>(T state, Func<T, bool> predicate, PlayerLoopTiming timing = PlayerLoopTiming.Update, CancellationToken cancellationToken = default)
            => WaitOnLoop(timing, cancellationToken, () => predicate(state));

        public static UniTask WaitWhile(Func<bool> predicate, PlayerLoopTiming timing = PlayerLoopTiming.Update, CancellationToken cancellationToken = default)
            => WaitOnLoop(timing, cancellationToken, () => !predicate());

        public static UniTask WaitWhile<T>(T state, Func<T, bool> predicate, PlayerLoopTiming timing = PlayerLoopTiming.Update, CancellationToken cancellationToken = default)
            => WaitOnLoop(timing, cancellationToken, () => !predicate(state));

        public static UniTask WhenAll(params UniTask[] tasks) => WhenAll((IEnumerable<UniTask>)tasks);

        public static UniTask WhenAll(IEnumerable<UniTask> tasks)
        {
            UniTask[] all = tasks.ToArray();
            var promise = new UniTaskPromise();
            int remaining = all.Length;
            if (remaining == 0)
            {
                promise.TrySetResult();
                return new UniTask(promise);
            }

            foreach (UniTask task in all)
            {
                UniTask.Awaiter awaiter = task.GetAwaiter();
                awaiter.OnCompleted(() =>
                {
                    try
                    {
                        awaiter.GetResult();
                    }
                    catch (Exception e)
                    {
                        promise.TrySetException(e);
                        return;
                    }

                    if (Interlocked.Decrement(ref remaining) == 0)
                    {
                        promise.TrySetResult();
                    }
                });
            }

            return new UniTask(promise);
        }

        public static UniTask<T[]> WhenAll<T>(params UniTask<T>[] tasks) => WhenAll((IEnumerable<UniTask<T>>)tasks);

        public static UniTask<T[]> WhenAll<T>(IEnumerable<UniTask<T>> tasks)
        {
            UniTask<T>[] all = tasks.ToArray();
            var results = new T[all.Length];
            var promise = new UniTaskPromise<T[]>();
            int remaining = all.Length;
            if (remaining == 0)
            {
                promise.TrySetResult(results);
                return new UniTask<T[]>(promise);
            }

            for (int i = 0; i < all.Length; i++)
            {
                int index = i;
                UniTask<T>.Awaiter awaiter = all[i].GetAwaiter();
                awaiter.OnCompleted(() =>
                {
                    try
                    {
                        results[index] = awaiter.GetResult();
                    }
                    catch (Exception e)
                    {
                        promise.TrySetException(e);
                        return;
                    }

                    if (Interlocked.Decrement(ref remaining) == 0)
                    {
                        promise.TrySetResult(results);
                    }
                });
            }

            return new UniTask<T[]>(promise);
        }

        /// <summary>Completes at once on the main thread; from another thread, continues on the next run of the main thread's queue.</summary>
        public static UniTask SwitchToMainThread(CancellationToken cancellationToken = default)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                return FromCanceled(cancellationToken);
            }

            if (EngineLoop.IsMainThread)
            {
                return CompletedTask;
            }

            var promise = new UniTaskPromise();
            EngineLoop.Context.Post(_ =>
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    promise.TrySetCanceled(cancellationToken);
                }
                else
                {
                    promise.TrySetResult();
                }
            }, null);
            return new UniTask(promise);
        }

        internal static int PhaseOf(PlayerLoopTiming timing)
        {
            switch (timing)
            {
                case PlayerLoopTiming.FixedUpdate:
                case PlayerLoopTiming.LastFixedUpdate:
                    return EngineLoop.FixedPhase;
                case PlayerLoopTiming.PreLateUpdate:
                case PlayerLoopTiming.LastPreLateUpdate:
                case PlayerLoopTiming.PostLateUpdate:
                case PlayerLoopTiming.LastPostLateUpdate:
                    return EngineLoop.EndPhase;
                default:
                    return EngineLoop.UpdatePhase;
            }
        }

        /// <summary>Completes the promise in the given timing of a later loop run, once ready holds, or cancels it when the token is cancelled.</summary>
        internal static void CompleteOnLoop(UniTaskPromise promise, PlayerLoopTiming timing, CancellationToken cancellationToken, Func<bool> ready, Action complete)
        {
            EngineLoop.Schedule(() =>
            {
                if (promise.IsCompleted)
                {
                    return;
                }

                if (cancellationToken.IsCancellationRequested)
                {
                    promise.TrySetCanceled(cancellationToken);
                    return;
                }

                complete();
            }, PhaseOf(timing), () =>
            {
                if (promise.IsCompleted || cancellationToken.IsCancellationRequested || ready == null)
                {
                    return true;
                }

                try
                {
                    return ready();
                }
                catch (Exception e)
                {
                    promise.TrySetException(e);
                    return true;
                }
            });
        }

        private static UniTask WaitOnLoop(PlayerLoopTiming timing, CancellationToken cancellationToken, Func<bool> ready)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                return FromCanceled(cancellationToken);
            }

            var promise = new UniTaskPromise();
            CompleteOnLoop(promise, timing, cancellationToken, ready, () => promise.TrySetResult());
            return new UniTask(promise);
        }
    }
}
