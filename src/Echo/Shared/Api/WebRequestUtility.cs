/*
 * Starts a batched download of several files and returns the operation that drives the rest of it.
 */
using System.Collections.Generic;
using UnityEngine.Networking;

namespace Echo.Shared.Api
{
    public static class WebRequestUtility
    {
        private const int MAX_CONCURRENT_REQUESTS = 3;

        public static RemoteFileDownloadOperation GetBytesFromMultipleUrls(StorageFileRequestInfo[] requestInfo, 
            RemoteFileDownloadUpdate callback = null)
        {
            var requests = new List<PendingWebRequest>();
            // Sends only the first three requests. RemoteFileDownloadOperation starts the
            // remaining ones as these complete, counting its next index from the same limit.
            for (var i = 0; i < requestInfo.Length && i < MAX_CONCURRENT_REQUESTS; i++)
            {
                var info = requestInfo[i];
                var request = UnityWebRequest.Get(info.url);
                // Sending the known etag lets the server answer 304 Not Modified, which the
                // operation records as an empty entry instead of new bytes.
                if (!string.IsNullOrEmpty(info.etag))
                {
                    request.SetRequestHeader("If-None-Match", info.etag);
                }
                request.SendWebRequest();
                requests.Add(new PendingWebRequest
                {
                    url = requestInfo[i].url,
                    value = request
                });
            }

            return new RemoteFileDownloadOperation(requests, requestInfo, MAX_CONCURRENT_REQUESTS, callback);
        }
    }
}
