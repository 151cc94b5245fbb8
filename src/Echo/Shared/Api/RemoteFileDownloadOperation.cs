/*
 * Downloads a list of files as a coroutine yield instruction, keeping at most a fixed number of
 * requests in flight. The caller starts the first batch of requests and passes it in. Each time
 * Unity polls keepWaiting, finished requests are collected into data, keyed by URL, and progress
 * goes to the optional callback. One more request may then be started. Waiting ends when nothing
 * is pending or at the first failed request, and SetFinished then reports the final status.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace Echo.Shared.Api
{
    public class RemoteFileDownloadOperation : CustomYieldInstruction
    {
        private const string ErrorFormat = "Failed request of file {0}: {1}";
        private const string SuccessFormat = "Downloaded {0} of {1}";
        private const string NotModifiedFormat = "Skipped file {0} of {1} because it was not modified.";
        private const string ERROR_MESSAGE = "Failed to download all files.";

        private readonly RemoteFileDownloadUpdate _updated;
        private readonly List<PendingWebRequest> _pendingRequests;
        private readonly StorageFileRequestInfo[] _requestInfo;
        private readonly int _maxConcurrentRequests;

        /// <summary>
        /// Index into _requestInfo of the next file to start; every entry before it has already
        /// been sent.
        /// </summary>
        private int _nextRequestIndex;
        private int Count => _requestInfo.Length;
        private int ResultsCount => data.Count;
        private string _errorMessage;
        private const int NOT_MODIFIED = 304;
        public readonly Dictionary<string, StorageFileInfo> data;

        public override bool keepWaiting
        {
            get
            {
                // Walks backwards so that RemoveAt(i) does not shift an unvisited entry into the
                // slot just checked.
                for (int i = _pendingRequests.Count - 1; i >= 0; --i)
                {
                    PendingWebRequest pendingRequest = _pendingRequests[i];
                    UnityWebRequest webRequest = pendingRequest.value;
                    if (webRequest.isDone)
                    {
                        // A 304 answer to If-None-Match means the stored copy is current, so the
                        // URL gets an empty StorageFileInfo with no etag or bytes.
                        if (webRequest.responseCode == NOT_MODIFIED)
                        {
                            // Dictionary.Add throws if the same URL appears twice in the request
                            // list.
                            data.Add(pendingRequest.url, new StorageFileInfo());
                            Debug.Log($"[WebRequestUtility] {string.Format(NotModifiedFormat, ResultsCount, Count)}");
                        }
                        else if (webRequest.result != UnityWebRequest.Result.Success)
                        {
                            Debug.LogError($"[WebRequestUtility] {string.Format(ErrorFormat, pendingRequest.url, webRequest.error)}");
                            // The first failure stops waiting at once: requests still pending stay
                            // uncollected, and later files are never started.
                            _errorMessage = ERROR_MESSAGE;
                            return false;
                        }
                        else
                        {
                            var bytes = webRequest.downloadHandler.data;
                            var etag = webRequest.GetResponseHeader("ETag");
                            data.Add(pendingRequest.url, new StorageFileInfo()
                            {
                                etag = etag,
                                data = bytes
                            });
                            // ResultsCount is read after the Add, so with five files the first
                            // completion logs "Downloaded 1 of 5".
                            Debug.Log($"[WebRequestUtility] {string.Format(SuccessFormat, ResultsCount, Count)}");
                        }
                        
                        _updated?.Invoke(RemoteFileDownloadStatus.CreateSuccess(ResultsCount, Count));
                        _pendingRequests.RemoveAt(i);
                    }
                }
                
                // At most one new request starts per poll, even if several finished in this pass,
                // so freed slots refill one poll at a time.
                if (_nextRequestIndex < _requestInfo.Length && _pendingRequests.Count < _maxConcurrentRequests)
                {
                    var requestInfo = _requestInfo[_nextRequestIndex];
                    UnityWebRequest request = UnityWebRequest.Get(requestInfo.url);
                    if (!string.IsNullOrEmpty(requestInfo.etag))
                    {
                        request.SetRequestHeader("If-None-Match", requestInfo.etag);
                    }
                    request.SendWebRequest();
                    _pendingRequests.Add(new PendingWebRequest
                        {
                            url = requestInfo.url,
                            value = request
                        }
                    );
                    _nextRequestIndex++;
                }

                // While files remain, a request was just added here, so waiting continues until
                // every file has been sent and collected.
                return _pendingRequests.Count > 0;
            }
        }

        public RemoteFileDownloadOperation(List<PendingWebRequest> requests, StorageFileRequestInfo[] requestInfo,
            int maxConcurrentRequests, RemoteFileDownloadUpdate callback = null)
        {
            _pendingRequests = requests;
            _requestInfo = requestInfo;
            _maxConcurrentRequests = maxConcurrentRequests;
            // The caller already sent the first min(length, max) requests, so with 5 files and a
            // limit of 3 the next file to start is index 3.
            _nextRequestIndex = Mathf.Min(requestInfo.Length, maxConcurrentRequests);
            _updated = callback;
            // Reports 0 of Count straight away, before any request has been collected.
            _updated?.Invoke(RemoteFileDownloadStatus.CreateSuccess(0, Count));
            data = new Dictionary<string, StorageFileInfo>();
        }

        public void SetFinished()
        {
            // Nothing in this class calls this method. _errorMessage is set only by a failed
            // request, so if it is still null the final status reports success.
            _updated?.Invoke(RemoteFileDownloadStatus.CreateFinished(ResultsCount, Count, _errorMessage));
        }
    }
}
