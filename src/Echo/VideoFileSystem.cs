using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Echo.Shared.Api;
using Echo.Shared.Content;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace Echo
{
    /// <summary>
    /// Downloads the videos uploaded to the organisation's storage into the local cache, where the video players
    /// play them from. Unchanged videos are skipped by their etag.
    /// </summary>
    public class VideoFileSystem : EchoSystem, IRemoteVideoProvider
    {
        private const string VIDEO_CACHE_FOLDER = "VideoCache";

        private readonly Dictionary<VideoType, string> _videoContentPaths = new Dictionary<VideoType, string>
        {
            {VideoType.UserUploadedVideo, "user-uploads/videos"}
        };

        private readonly Dictionary<string, VideoType> _cachedVideos = new Dictionary<string, VideoType>();
        private readonly Dictionary<string, string> _videoFilePaths = new Dictionary<string, string>();

        private CacheSystem _cache;

        private void Start()
        {
            _cache = EchoApp.GetSharedSystem<CacheSystem>();

            AuthenticationSystem authentication = EchoApp.GetSharedSystem<AuthenticationSystem>();
            if (authentication != null)
            {
                authentication.LoggedOut += ClearRuntimeCache;
            }
        }

        public void DownloadVideos(UserInOrganization user, VideoType type, RemoteFileDownloadUpdate callback = null)
        {
            StartCoroutine(DownloadRoutineParallel(user, type, callback));
        }

        public IEnumerator DownloadRoutineParallel(UserInOrganization user, VideoType type, RemoteFileDownloadUpdate callback = null)
        {
            string folderName = _videoContentPaths[type];
            UnityWebRequest filePathRequest = AzureWebRequest.GetBlobFilePaths(user, folderName);
            yield return filePathRequest.SendWebRequest();

            if (filePathRequest.result != UnityWebRequest.Result.Success)
            {
                Debug.LogWarning($"[VideoFileSystem] Failed to find videos in blob container {folderName}: {filePathRequest.error}");
                callback?.Invoke(RemoteFileDownloadStatus.CreateEmpty());
                yield break;
            }

            string[] filePaths = JArray.Parse(EncryptionUtility.DecryptString(filePathRequest.downloadHandler.text)).ToStringArray();
            StorageFileRequestInfo[] requestInfo = filePaths
                .Select(filePath => new StorageFileRequestInfo
                {
                    url = $"{user.blob_storage_url}/{user.storage}/{filePath}{user.blob_storage_sas_token}",
                    etag = ReadCachedEtag(user, Path.GetFileName(filePath))
                })
                .ToArray();

            RemoteFileDownloadOperation operation = WebRequestUtility.GetBytesFromMultipleUrls(requestInfo, callback);
            yield return operation;

            foreach (KeyValuePair<string, StorageFileInfo> pair in operation.data)
            {
                string fileName = AzureWebRequest.GetFileNameFromAzureUrl(user, pair.Key);
                string cacheFileName = Path.Combine(VIDEO_CACHE_FOLDER, fileName);
                if (pair.Value.data != null && pair.Value.data.Length > 0)
                {
                    _cache.StoreBytesToCache(user, pair.Value.data, cacheFileName);
                    _cache.StoreTextToCache(user, pair.Value.etag, Path.Combine(VIDEO_CACHE_FOLDER, EtagFileName(fileName)), false);
                }

                _cachedVideos[fileName] = type;
                _videoFilePaths[fileName] = Path.Combine(CacheSystem.cacheDirectory, _cache.GetCachePathForUser(user, cacheFileName));
            }

            operation.SetFinished();
        }

        public string[] GetCachedFileNames(VideoType type)
        {
            return _cachedVideos.Where(pair => pair.Value == type).Select(pair => pair.Key).ToArray();
        }

        /// <summary>
        /// The local path of a downloaded video, or null when it was not downloaded.
        /// </summary>
        public string GetFilePathOfVideo(string fileName)
        {
            return _videoFilePaths.TryGetValue(fileName, out string path) && File.Exists(path) ? path : null;
        }

        public override void ClearRuntimeCache()
        {
            _cachedVideos.Clear();
            _videoFilePaths.Clear();
        }

        private string ReadCachedEtag(UserInOrganization user, string fileName)
        {
            string etagPath = Path.Combine(CacheSystem.cacheDirectory,
                _cache.GetCachePathForUser(user, Path.Combine(VIDEO_CACHE_FOLDER, EtagFileName(fileName))));
            return File.Exists(etagPath) ? File.ReadAllText(etagPath) : null;
        }

        private static string EtagFileName(string fileName)
        {
            return Path.GetFileNameWithoutExtension(fileName) + ".etag";
        }
    }
}
