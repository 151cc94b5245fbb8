// Stand-in for UniTask's Unity extensions: awaiting and ToUniTask for web requests, async operations and Addressables handles; failed web requests throw UnityWebRequestException.
using System;
using System.Collections.Generic;
using System.Threading;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace Cysharp.Threading.Tasks
{
    public class UnityWebRequestException : Exception
    {
        private string _message;

        public UnityWebRequestException(UnityWebRequest unityWebRequest)
        {
            UnityWebRequest = unityWebRequest;
            Result = unityWebRequest.result;
            Error = unityWebRequest.error;
            ResponseCode = unityWebRequest.responseCode;
            if (unityWebRequest.downloadHandler is DownloadHandlerBuffer buffer)
            {
                Text = buffer.text;
            }

            ResponseHeaders = unityWebRequest.GetResponseHeaders();
        }

        public UnityWebRequest UnityWebRequest { get; }

        public UnityWebRequest.Result Result { get; }

        public string Error { get; }

        public string Text { get; }

        public long ResponseCode { get; }

        public Dictionary<string, string> ResponseHeaders { get; }

        public override string Message => _message ??= string.IsNullOrWhiteSpace(Text) ? Error : Error + Environment.NewLine + Text;
    }

    public static class UnityAsyncExtensions
    {
        public static UniTask<UnityWebRequest>.Awaiter GetAwaiter(this UnityWebRequestAsyncOperation asyncOperation) => asyncOperation.ToUniTask().GetAwaiter();

        public static UniTask<T>.Awaiter GetAwaiter<T>(this AsyncOperationHandle<T> handle) => handle.ToUniTask().GetAwaiter();

        public static UniTask.Awaiter GetAwaiter(this AsyncOperationHandle handle) => handle.ToUniTask().GetAwaiter();

        public static UniTask ToUniTask(this AsyncOperation asyncOperation, PlayerLoopTiming timing = PlayerLoopTiming.Update, CancellationToken cancellationToken = default)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                return UniTask.FromCanceled(cancellationToken);
            }

            if (asyncOperation.isDone)
            {
                return UniTask.CompletedTask;
            }

            var promise = new UniTaskPromise();
            asyncOperation.completed += _ => promise.TrySetResult();
            WatchCancellation(promise, timing, cancellationToken, null);
            return new UniTask(promise);
        }

        /// <summary>Gives the request once it is done; a connection, protocol or data processing error throws UnityWebRequestException; cancelling aborts the request.</summary>
        public static UniTask<UnityWebRequest> ToUniTask(this UnityWebRequestAsyncOperation asyncOperation, PlayerLoopTiming timing = PlayerLoopTiming.Update, CancellationToken cancellationToken = default)
        {
            UnityWebRequest request = asyncOperation.webRequest;
            if (cancellationToken.IsCancellationRequested)
            {
                request.Abort();
                return UniTask.FromCanceled<UnityWebRequest>(cancellationToken);
            }

            var promise = new UniTaskPromise<UnityWebRequest>();
            void Settle()
            {
                if (IsError(request))
                {
                    promise.TrySetException(new UnityWebRequestException(request));
                }
                else
                {
                    promise.TrySetResult(request);
                }
            }

            if (asyncOperation.isDone)
            {
                Settle();
                return new UniTask<UnityWebRequest>(promise);
            }

            asyncOperation.completed += _ => Settle();
            WatchCancellation(promise, timing, cancellationToken, request.Abort);
            return new UniTask<UnityWebRequest>(promise);
        }

        /// <summary>Gives the handle's result once it is done; a failed handle throws its OperationException.</summary>
        public static UniTask<T> ToUniTask<T>(this AsyncOperationHandle<T> handle, PlayerLoopTiming timing = PlayerLoopTiming.Update, CancellationToken cancellationToken = default)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                return UniTask.FromCanceled<T>(cancellationToken);
            }

            if (!handle.IsValid())
            {
                return UniTask.FromResult(default(T));
            }

            var promise = new UniTaskPromise<T>();
            void Settle(AsyncOperationHandle<T> done)
            {
                if (done.Status == AsyncOperationStatus.Failed)
                {
                    promise.TrySetException(done.OperationException);
                }
                else
                {
                    promise.TrySetResult(done.Result);
                }
            }

            if (handle.IsDone)
            {
                Settle(handle);
                return new UniTask<T>(promise);
            }

            handle.Completed += Settle;
            WatchCancellation(promise, timing, cancellationToken, null);
            return new UniTask<T>(promise);
        }

        public static UniTask ToUniTask(this AsyncOperationHandle handle, PlayerLoopTiming timing = PlayerLoopTiming.Update, CancellationToken cancellationToken = default)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                return UniTask.FromCanceled(cancellationToken);
            }

            if (!handle.IsValid())
            {
                return UniTask.CompletedTask;
            }

            var promise = new UniTaskPromise();
            void Settle(AsyncOperationHandle done)
            {
                if (done.Status == AsyncOperationStatus.Failed)
                {
                    promise.TrySetException(done.OperationException);
                }
                else
                {
                    promise.TrySetResult();
                }
            }

            if (handle.IsDone)
            {
                Settle(handle);
                return new UniTask(promise);
            }

            handle.Completed += Settle;
            WatchCancellation(promise, timing, cancellationToken, null);
            return new UniTask(promise);
        }

        private static bool IsError(UnityWebRequest request)
            => request.result == UnityWebRequest.Result.ConnectionError
               || request.result == UnityWebRequest.Result.ProtocolError
               || request.result == UnityWebRequest.Result.DataProcessingError;

        /// <summary>Cancels the promise on the first loop run in the given timing after the token is cancelled, as UniTask's player-loop promises do.</summary>
        private static void WatchCancellation(UniTaskPromise promise, PlayerLoopTiming timing, CancellationToken cancellationToken, Action onCanceled)
        {
            if (!cancellationToken.CanBeCanceled)
            {
                return;
            }

            EngineLoop.Schedule(() =>
            {
                if (!promise.IsCompleted && cancellationToken.IsCancellationRequested)
                {
                    onCanceled?.Invoke();
                    promise.TrySetCanceled(cancellationToken);
                }
            }, UniTask.PhaseOf(timing), () => promise.IsCompleted || cancellationToken.IsCancellationRequested);
        }
    }
}
