/*
 * Shared coroutine helpers. FixedUpdate and EndOfFrame are cached instances that can be yielded
 * repeatedly, and there is a WaitForSeconds factory. Two callback wrappers cover web requests and
 * Addressables operations. Operation starts a routine through EchoApp.Coroutine; the routine polls
 * the handle each frame and then turns its outcome into a DataRequestResult.
 */
using System;
using System.Collections;
using OpenUtility.Data;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace Echo
{
    public static class WaitFor
    {
        public static WaitForFixedUpdate FixedUpdate { get; } = new WaitForFixedUpdate();
        public static WaitForEndOfFrame EndOfFrame { get; } = new WaitForEndOfFrame();
        public static WaitForSeconds Seconds(float seconds)
        {
            // A new instance is created on each call, because the duration differs from call to
            // call.
            return new WaitForSeconds(seconds);
        }

        /// <summary>
        /// Sends the request and calls back with it once it is done.
        /// </summary>
        public static void WebRequest(UnityWebRequest request, Action<UnityWebRequest> callback)
        {
            // The callback receives the request itself, so the caller reads the result and decides
            // when to dispose it.
            request.SendWebRequest().completed += _ => callback?.Invoke(request);
        }

        /// <summary>
        /// Calls back with the result of the operation once it is done, reporting its download status meanwhile.
        /// </summary>
        public static void Operation<T>(AsyncOperationHandle<T> handle, Action<DataRequestResult<T>> callback,
            Action<DownloadStatus> statusCallback = null)
        {
            EchoApp.Coroutine(OperationRoutine(handle, callback, statusCallback));
        }

        private static IEnumerator OperationRoutine<T>(AsyncOperationHandle<T> handle, Action<DataRequestResult<T>> callback,
            Action<DownloadStatus> statusCallback)
        {
            while (!handle.IsDone)
            {
                // Status is reported every frame while the handle runs, and once more after it
                // finishes so the final state is also seen.
                statusCallback?.Invoke(handle.GetDownloadStatus());
                yield return null;
            }

            statusCallback?.Invoke(handle.GetDownloadStatus());
            callback?.Invoke(handle.Status == AsyncOperationStatus.Succeeded
                ? DataRequestResult<T>.CreateSuccess(handle.Result)
                : DataRequestResult<T>.CreateError(handle.OperationException?.Message));
        }
    }

}
