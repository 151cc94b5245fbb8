/*
 * Keeps downloaded images in memory and on disk, keyed per file, and turns them into textures on
 * request. A download starts by listing a blob folder. It then builds one URL per path with the
 * ETag stored locally, fetches all of them together and passes each result to
 * AddLoadedBytesToCache. That method writes full images to the per-user disk cache with an .etag
 * sidecar and records them in _runtimeByteCache. Full images are keyed by a typed name such as
 * "chair_2.png" (type number appended) and thumbnails by "chair.thumb", while callers ask by the
 * plain name, which GetUntypedFileName recovers. Authentication success reloads the byte cache
 * from disk, and logout or a failed license check empties the memory caches.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Echo.Shared;
using Echo.Shared.Api;
using Echo.Shared.Content;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Networking;
using OpenUtility.Data;

namespace Echo
{
    public class ImageFileSystem : EchoSystem, IRemoteTextureProvider
    {
        #region Members

        /// <summary>
        /// Maps a cache key to its type and bytes. Full images use "name_typeNumber.ext" and
        /// thumbnails use "name.thumb". Entries created from name listings carry null bytes until a
        /// download fills them.
        /// </summary>
        private readonly Dictionary<string, ImageCacheData> _runtimeByteCache = new Dictionary<string, ImageCacheData>();
        /// <summary>
        /// Holds textures already built by GetTexture, keyed by the plain name the caller passed,
        /// so each name is decoded from bytes only once.
        /// </summary>
        private readonly Dictionary<string, Texture2D> _textureCache = new Dictionary<string, Texture2D>();

        /// <summary>
        /// Storage folder for each image type; GetImageTypeFromFilePath maps paths back to types.
        /// Any download method given a type missing from this map throws KeyNotFoundException when
        /// it indexes it.
        /// </summary>
        private readonly Dictionary<ImageType, string> _imageContentPaths = new Dictionary<ImageType, string>
            {
                {ImageType.InteractableImage, "images/interactables"},
                {ImageType.InteractableGroupImage, "images/interactablegroups"},
                {ImageType.ModelImage, "images/models"},
                {ImageType.LogoImage, "images"},
                {ImageType.UserUploadedImage, "user-uploads/images"}
            };

        private CacheSystem _cache;
        private AuthenticationSystem _authentication;
        private LicenseSystem _licenseSystem;

        /// <summary>
        /// Subfolder of the per-user disk cache that holds image files and their .etag sidecars.
        /// </summary>
        private const string IMAGE_CACHE_FOLDER = "ImageCache";
        /// <summary>
        /// Marks thumbnail keys in _runtimeByteCache; a thumbnail key carries this in place of the
        /// image's own extension.
        /// </summary>
        public const string THUMBNAIL_EXTENSION = ".thumb";

        #endregion

        #region Properties

        /// <summary>
        /// True as soon as any entry exists, including name-only placeholders whose bytes are still
        /// null.
        /// </summary>
        public bool HasCache => _runtimeByteCache.Count > 0;

        #endregion

        #region Unity Overrides

        /// <summary>
        /// Either shared system may be absent, and then its events are simply not handled. _cache
        /// is assigned only here, so methods that read or write the disk cache depend on Start
        /// having run.
        /// </summary>
        private void Start()
        {
            _authentication = EchoApp.GetSharedSystem<AuthenticationSystem>();
            if (_authentication != null)
            {
                _authentication.OnAuthSuccess += OnAuthenticationSuccessful;
                _authentication.LoggedOut += OnLoggedOut;
            }

            _licenseSystem = EchoApp.GetSharedSystem<LicenseSystem>();
            if (_licenseSystem != null)
            {
                _licenseSystem.LicenseCheckFail += OnLicenseCheckFailed;
                _licenseSystem.LicenseActivateFail += OnLicenseCheckFailed;
            }

            _cache = EchoApp.GetSharedSystem<CacheSystem>();
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Rebuilds the byte cache from files saved by AddLoadedBytesToCache. Each file name is
        /// typed, e.g. "chair_2.png", so the text after the last underscore, "2", gives the
        /// ImageType. A suffix that is not an integer makes int.Parse throw FormatException. TryAdd
        /// keeps any entry already in memory.
        /// </summary>
        public void InitializeRuntimeCache(UserInOrganization user)
        {
            // Cache was probably cleared if folder doesn't exist
            if (!_cache.FolderExists(user, IMAGE_CACHE_FOLDER))
            {
                return;
            }

            string[] fileNames = _cache.GetCacheFileNamesForUser(user, IMAGE_CACHE_FOLDER);
            for (int i = 0; i < fileNames.Length; ++i)
            {
                string fileName = fileNames[i];
                // Sidecars hold ETags, not image bytes; GetFileRequestInfoFromFilePathsForUser
                // reads them when building requests.
                if (Path.GetExtension(fileName) == ".etag")
                {
                    continue;
                }

                string fileFolder = Path.Combine(IMAGE_CACHE_FOLDER, fileName);
                string cachePath = _cache.GetCachePathForUser(user, fileFolder);
                byte[] imageBytes = _cache.ReadBytesFromCache(cachePath);

                //Get the string and then parse it for the int value based on how the file was saved
                string stringType = Path.GetFileNameWithoutExtension(fileName).Split('_').Last();
                int parsedInt = int.Parse(stringType);
                ImageType cacheType = (ImageType) parsedInt;
                ImageCacheData cacheData = new ImageCacheData
                {
                    type = cacheType,
                    bytes = imageBytes
                };

                // The key is the on-disk name, which matches the typed key AddLoadedBytesToCache
                // writes, so a later download of the same file replaces this entry rather than
                // adding a second one.
                _runtimeByteCache.TryAdd(fileName, cacheData);
            }
        }

        /// <summary>
        /// Same steps as InitializeRuntimeCache, but it reads the files asynchronously one after
        /// another. It uses Add, so a name already in memory throws ArgumentException, whereas the
        /// synchronous loader keeps the existing entry.
        /// </summary>
        public async Task InitializeRuntimeCacheAsync(UserInOrganization user)
        {
            // Cache was probably cleared if folder doesn't exist
            if (!_cache.FolderExists(user, IMAGE_CACHE_FOLDER))
            {
                return;
            }

            string[] fileNames = _cache.GetCacheFileNamesForUser(user, IMAGE_CACHE_FOLDER);
            foreach (string fileName in fileNames)
            {
                if (Path.GetExtension(fileName) == ".etag")
                {
                    continue;
                }

                string fileFolder = Path.Combine(IMAGE_CACHE_FOLDER, fileName);
                string cachePath = _cache.GetCachePathForUser(user, fileFolder);
                byte[] imageBytes = await _cache.ReadBytesFromCacheAsync(cachePath);

                //Get the string and then parse it for the int value based on how the file was saved
                string stringType = Path.GetFileNameWithoutExtension(fileName).Split('_').Last();
                int parsedInt = int.Parse(stringType);
                ImageType cacheType = (ImageType) parsedInt;
                ImageCacheData cacheData = new ImageCacheData
                {
                    type = cacheType,
                    bytes = imageBytes
                };

                _runtimeByteCache.Add(fileName, cacheData);
            }
        }


        // Get the name of all of the images of the given type on the user's server
        public void DownloadImageNames(UserInOrganization user, ImageType type, Action<RequestResult> callback = null)
        {
            // Runs as a coroutine on this component, so the callback fires on a later frame, after
            // the listing request finishes.
            StartCoroutine(DownloadImageNamesRoutine(user, type, callback));
        }

        // Download all images of the given type from the user's server
        public void DownloadImages(UserInOrganization user, ImageType type, RemoteFileDownloadUpdate callback = null)
        {
            // Lists the type's folder and downloads every non-thumbnail image found there; see
            // DownloadRoutineInternal.
            StartCoroutine(DownloadRoutineParallel(user, type, callback));
        }


        /// <summary>
        /// Downloads the given storage-relative paths directly, with no folder listing and no
        /// progress callback.
        /// </summary>
        public void DownloadImages(UserInOrganization user, ImageType type, string[] filePaths)
        {
            StartCoroutine(DownloadRoutineParallel(user, type, filePaths));
        }

        /// <summary>
        /// Uses the storage info ContentSystem already holds for the content type when it has one.
        /// Otherwise it first requests that info and starts the download from the response handler.
        /// </summary>
        public void DownloadPublicImages(
            UserInOrganization user,
            PublicContentType contentType,
            ImageType imageType,
            RemoteFileDownloadUpdate callback = null)
        {
            ContentSystem contentSystem = EchoApp.GetSharedSystem<ContentSystem>();
            if (contentSystem.publicStorageInfo.TryGetValue(contentType, out RemoteStorageInfo storageInfo))
            {
                StartCoroutine(DownloadRoutineParallel(user, storageInfo, contentType, imageType, callback));
            }
            else
            {
                // On a failed request the handler returns before starting anything, so callback is
                // never invoked.
                System.Action<UnityWebRequest> onStorageInfo = (request) =>
                {
                    string jsonString = EncryptionUtility.DecryptString(request.downloadHandler.text);
                    if (request.result != UnityWebRequest.Result.Success)
                    {
                        return;
                    }

                    // The decrypted body must be a JSON object with storageUrl, storageName and
                    // sasToken; the download uses exactly these three values.
                    JObject storageJsonData = JObject.Parse(jsonString);

                    string remoteStorageUrl = storageJsonData["storageUrl"].ToString();
                    string remoteStorageName = storageJsonData["storageName"].ToString();
                    string sasToken = storageJsonData["sasToken"].ToString();

                    RemoteStorageInfo remoteStorageInfo = new RemoteStorageInfo(
                        remoteStorageUrl,
                        remoteStorageName,
                        sasToken);

                    StartCoroutine(DownloadRoutineParallel(user, remoteStorageInfo, contentType, imageType, callback));
                    request.Dispose();
                };
                contentSystem.DownloadPublicStorageInfo(contentType, user, onStorageInfo);
            }
        }

        /// <summary>
        /// Lists the type's thumbnails folder and keeps each thumbnail in memory only; see
        /// AddLoadedBytesToCache.
        /// </summary>
        public void DownloadThumbnails(UserInOrganization user, ImageType type, RemoteFileDownloadUpdate callback = null)
        {
            StartCoroutine(DownloadThumbnailRoutine(user, type, callback));
        }

        /* Clearing memory cache */
        public override void ClearRuntimeCache()
        {
            // Drops every byte entry and every built texture. This method does not touch the disk
            // cache through _cache, so InitializeRuntimeCache can reload the files later.
            _runtimeByteCache.Clear();
            _textureCache.Clear();
            TextureUtility.ClearCache();
        }


        /// <summary>
        /// Removes the byte entries of one type. Images keeps thumbnails, Thumbnails keeps full
        /// images, and any other option removes both. Keys are collected first because removing
        /// from a Dictionary while enumerating it throws InvalidOperationException. _textureCache
        /// is left unchanged, so GetTexture still returns textures already built for removed names.
        /// </summary>
        public void ClearRuntimeCache(ImageType type, ImageCacheClearOptions options = ImageCacheClearOptions.All)
        {
            List<string> toRemove = new List<string>();

            foreach (KeyValuePair<string, ImageCacheData> pair in _runtimeByteCache)
            {
                if (pair.Value.type != type)
                {
                    continue;
                }

                bool isThumnail = Path.GetExtension(pair.Key) == THUMBNAIL_EXTENSION;

                if (options == ImageCacheClearOptions.Images && isThumnail)
                {
                    continue;
                }

                if (options == ImageCacheClearOptions.Thumbnails && !isThumnail)
                {
                    continue;
                }

                toRemove.Add(pair.Key);
            }

            foreach (string key in toRemove)
            {
                _runtimeByteCache.Remove(key);
            }
        }

        /// <summary>
        /// Removes every key that starts with the file name minus its extension, so "chair.png"
        /// removes both "chair_2.png" and "chair.thumb". The prefix match also takes any other key
        /// beginning with "chair", such as "chairs_1.png". Folders in fileName are dropped by
        /// GetFileNameWithoutExtension.
        /// </summary>
        public void RemoveRuntimeCache(string fileName)
        {
            if (_runtimeByteCache.Count == 0)
            {
                return;
            }

            string nameWithoutExtension = Path.GetFileNameWithoutExtension(fileName);

            string[] keys = _runtimeByteCache.Keys.Where(
                k => k.StartsWith(nameWithoutExtension)).ToArray();

            foreach (string toRemoveKey in keys)
            {
                _runtimeByteCache.Remove(toRemoveKey);
            }
        }

        /// <summary>
        /// Maps a thumbnail key back to the plain name of its full image. "chair.thumb" gives
        /// "chair", which is compared with each untyped non-thumbnail key, so "chair_2.png" yields
        /// "chair.png". Returns null when the input lacks .thumb or no full image matches. If
        /// several types hold the same name, the first key enumerated wins.
        /// </summary>
        public string GetFileNameFromThumbnailName(string thumbnailName)
        {
            if (Path.GetExtension(thumbnailName) != THUMBNAIL_EXTENSION)
            {
                Debug.LogError($"File {thumbnailName} is not a thumbnail");
                return null;
            }

            string thumbnailNameWithoutCache = Path.GetFileNameWithoutExtension(thumbnailName);

            string[] keys = _runtimeByteCache.Keys.ToArray();
            foreach (string key in keys)
            {
                if (Path.GetExtension(key) == THUMBNAIL_EXTENSION)
                {
                    continue;
                }

                string untypedFileName = GetUntypedFileName(key);

                if (Path.GetFileNameWithoutExtension(untypedFileName) == thumbnailNameWithoutCache)
                {
                    return untypedFileName;
                }
            }

            return null;
        }

        public string[] GetCachedFileNames()
        {
            // Returns the names callers use with GetTexture: thumbnail keys unchanged and
            // full-image keys untyped. A plain name cached under two types appears twice.
            return _runtimeByteCache.Keys.Select(k => Path.GetExtension(k) == THUMBNAIL_EXTENSION ? k : GetUntypedFileName(k)).ToArray();
        }

        /// <summary>
        /// Plain names of full images of one type, including placeholders from
        /// DownloadImageNamesRoutine that have no bytes yet.
        /// </summary>
        public string[] GetCachedFileNames(ImageType type)
        {
            List<string> fileNames = new List<string>();
            foreach (KeyValuePair<string, ImageCacheData> pair in _runtimeByteCache)
            {
                if (pair.Value.type != type)
                {
                    continue;
                }

                if (Path.GetExtension(pair.Key) == THUMBNAIL_EXTENSION)
                {
                    continue;
                }

                string untypedFileName = GetUntypedFileName(pair.Key);
                fileNames.Add(untypedFileName);
            }

            return fileNames.ToArray();
        }

        /// <summary>
        /// Thumbnail keys of one type, returned as stored, e.g. "chair.thumb".
        /// </summary>
        public string[] GetCachedThumbnailNames(ImageType type)
        {
            List<string> fileNames = new List<string>();
            foreach (KeyValuePair<string, ImageCacheData> pair in _runtimeByteCache)
            {
                if (pair.Value.type != type)
                {
                    continue;
                }

                if (Path.GetExtension(pair.Key) != THUMBNAIL_EXTENSION)
                {
                    continue;
                }

                fileNames.Add(pair.Key);
            }

            return fileNames.ToArray();
        }

        /// <summary>
        /// Tries the built textures first. Otherwise it scans the byte cache for a key whose
        /// caller-facing name equals fileName (a thumbnail key as it is, a full image untyped),
        /// converts that entry's bytes once and stores the texture under fileName. A null or empty
        /// name, or a name with no cached entry, returns defaultTexture, which is not cached.
        /// </summary>
        public Texture2D GetTexture(string fileName, Texture2D defaultTexture = null)
        {
            if (string.IsNullOrEmpty(fileName))
            {
                return defaultTexture;
            }

            if (_textureCache.TryGetValue(fileName, out Texture2D texture)) return texture;

            foreach (KeyValuePair<string, ImageCacheData> pair in _runtimeByteCache)
            {
                string nameToCheck = Path.GetExtension(pair.Key) == THUMBNAIL_EXTENSION
                    ? pair.Key
                    : GetUntypedFileName(pair.Key);

                if (nameToCheck != fileName)
                {
                    continue;
                }

                texture = TextureUtility.BytesToTexture(pair.Value.bytes);
                _textureCache.Add(fileName, texture);
                return texture;
            }

            return defaultTexture;
        }

        #endregion

        #region Upload / Delete

        /// <summary>
        /// On success it removes the matching runtime entries through RemoveRuntimeCache's prefix
        /// match; on failure it only logs. The disk cache is not touched in either case.
        /// </summary>
        public IEnumerator DeleteUserImageRoutine(UserInOrganization user, string fileName)
        {
            UnityWebRequest request = AzureWebRequest.DeleteBlobFile(user, fileName);
            yield return request.SendWebRequest();
            if (request.result == UnityWebRequest.Result.Success)
            {
                RemoveRuntimeCache(fileName);
            }
            else
            {
                Debug.LogWarning(
                    $"[ImageFileSystem] Could not delete file {fileName} for user: {user.name}. reason: {request.error}");
            }
        }

        // Upload an image to the user's blob storage
        public IEnumerator UploadUserImageRoutine(UserInOrganization user, string fileName, byte[] fileBytes)
        {
            // Failures are only logged. The coroutine gives the caller no result and adds nothing
            // to the runtime cache.
            UnityWebRequest request = AzureWebRequest.PostBlobFile(user, fileName, fileBytes);
            yield return request.SendWebRequest();
            if (request.result != UnityWebRequest.Result.Success)
            {
                Debug.LogWarning(
                    $"[ImageFileSystem] Could not upload file {fileName} for user: {user.name}. reason: {request.error}");
            }
        }

        public IEnumerator UploadUserImageThumbnailRoutine(UserInOrganization user, string fileName, byte[] fileBytes)
        {
            // Prefixes thumbnails/ to the name and returns the upload enumerator itself, so
            // nothing is sent until the caller iterates it.
            string thumbnailsFileName = $"thumbnails/{fileName}";
            return UploadUserImageRoutine(user, thumbnailsFileName, fileBytes);
        }

        #endregion

        #region Download

        /// <summary>
        /// Builds the storage path from the type folder, e.g. "images/models/chair.png", and
        /// converts the bytes with TextureUtility.BytesToTexture. A null name throws at once. The
        /// callback may run immediately from memory or later, after the request completes.
        /// </summary>
        public void DownloadImage(UserInOrganization user, ImageType type, string imageName, Action<Texture2D> callback)
        {
            if (imageName == null) throw new ArgumentNullException(nameof(imageName));
            string filePath = $"{_imageContentPaths[type]}/{imageName}";
            ImageDownloadOptions imageDownloadOptions = new ImageDownloadOptions
            {
                type = type,
                isThumbnail = false
            };
            DownloadBytesOf(user, filePath, imageDownloadOptions, TextureUtility.BytesToTexture, callback);
        }

        // The paths we should get from azure for thumbnails are the same, but with a /thumbnails/ folder inserted, so we can add that to the folder name and get thumbnail paths
        public IEnumerator DownloadThumbnailRoutine(
            UserInOrganization user,
            ImageType type,
            RemoteFileDownloadUpdate callback = null)
        {
            // Thumbnails sit in a thumbnails subfolder of the type's folder, e.g.
            // "images/models/thumbnails".
            string folderName = $"{_imageContentPaths[type]}/thumbnails";

            ImageDownloadOptions imageDownloadOptions = new ImageDownloadOptions
            {
                type = type,
                isThumbnail = true
            };

            // isThumbnail makes AddLoadedBytesToCache keep the results in memory only, under
            // .thumb keys.
            return DownloadRoutineInternal(user, folderName, imageDownloadOptions, callback);
        }

        public IEnumerator DownloadRoutineParallel(
            UserInOrganization user,
            ImageType type,
            RemoteFileDownloadUpdate callback = null)
        {
            // Listing this folder can also return thumbnail paths; DownloadRoutineInternal drops
            // them because isThumbnail is false here.
            string folderName = _imageContentPaths[type];

            var imageDownloadOptions = new ImageDownloadOptions
            {
                type = type,
                isThumbnail = false
            };

            return DownloadRoutineInternal(user, folderName, imageDownloadOptions, callback);
        }

        public IEnumerator DownloadRoutineParallel(UserInOrganization user, ImageType type, string[] filePaths)
        {
            ImageDownloadOptions imageDownloadOptions = new ImageDownloadOptions
            {
                type = type,
                isThumbnail = false
            };

            // Paths are relative to the user's storage root; each request carries the locally
            // stored ETag for that file, if there is one.
            StorageFileRequestInfo[] requestInfo = GetFileRequestInfoFromFilePathsForUser(user, filePaths);
            yield return DownloadFilesRoutine(user, requestInfo, imageDownloadOptions, null);
        }

        /// <summary>
        /// Downloads from public content storage rather than the user's own. The storage info is
        /// passed through so file names are resolved against it when caching. Unlike
        /// DownloadRoutineInternal, this method does not filter out listed paths that contain
        /// thumbnails/.
        /// </summary>
        public IEnumerator DownloadRoutineParallel(
            UserInOrganization user,
            RemoteStorageInfo publicStorageInfo,
            PublicContentType contentType,
            ImageType imageType,
            RemoteFileDownloadUpdate callback = null)
        {
            string folderName = _imageContentPaths[imageType];

            ImageDownloadOptions imageDownloadOptions = new ImageDownloadOptions
            {
                type = imageType,
                isThumbnail = false
            };

            UnityWebRequest filePathRequest = AzureWebRequest.GetPublicBlobFilePaths(user, contentType, folderName);

            yield return filePathRequest.SendWebRequest();

            // The body is decrypted before the result is checked, so the warning shows the
            // decrypted response text.
            string downloadResult = EncryptionUtility.DecryptString(filePathRequest.downloadHandler.text);

            if (filePathRequest.result == UnityWebRequest.Result.Success)
            {
                Debug.Log("Download of file names success: " + downloadResult);
            }
            else
            {
                Debug.LogWarning(
                    $"Failed to find images in blob container {folderName}: {downloadResult}");

                // An empty status tells the caller the listing failed and that no file downloads
                // follow.
                callback?.Invoke(RemoteFileDownloadStatus.CreateEmpty());
                yield break;
            }

            JArray jsonArray = JArray.Parse(downloadResult);
            string[] filePaths = jsonArray.ToStringArray();

            StorageFileRequestInfo[] requestInfo =
                GetFileRequestInfoFromFilePathsForUser(user, publicStorageInfo, filePaths);

            yield return DownloadFilesRoutine(user, requestInfo, imageDownloadOptions, callback, publicStorageInfo);
        }

        /// <summary>
        /// Lists folderName, keeps thumbnail paths only when options.isThumbnail is set, then
        /// downloads the remaining paths together.
        /// </summary>
        private IEnumerator DownloadRoutineInternal(
            UserInOrganization user,
            string folderName,
            ImageDownloadOptions options,
            RemoteFileDownloadUpdate callback)
        {
            UnityWebRequest filePathRequest = AzureWebRequest.GetBlobFilePaths(user, folderName);

            yield return filePathRequest.SendWebRequest();

            string downloadResult = EncryptionUtility.DecryptString(filePathRequest.downloadHandler.text);

            if (filePathRequest.result == UnityWebRequest.Result.Success)
            {
                Debug.Log("Download of file names success: " + downloadResult);
            }
            else
            {
                Debug.LogWarning($"Failed to find images in blob container {folderName}: {downloadResult}");
                callback?.Invoke(RemoteFileDownloadStatus.CreateEmpty());
                yield break;
            }

            JArray jsonArray = JArray.Parse(downloadResult);
            // For thumbnails every listed path is kept. For full images any path containing
            // "thumbnails/" is dropped, so "images/models/thumbnails/chair.png" is skipped while
            // "images/models/chair.png" is downloaded.
            string[] filePaths = jsonArray.ToStringArray().Where(path => options.isThumbnail || !path.Contains("thumbnails/")).ToArray();

            StorageFileRequestInfo[] requestInfo = GetFileRequestInfoFromFilePathsForUser(user, filePaths);
            yield return DownloadFilesRoutine(user, requestInfo, options, callback);
        }

        /// <summary>
        /// Waits until every URL has finished, then caches each result, yielding one frame between
        /// files so a large batch is spread over several frames. SetFinished is called only after
        /// every result has gone through AddLoadedBytesToCache. A null storageInfo means file names
        /// are resolved against the user's storage.
        /// </summary>
        private IEnumerator DownloadFilesRoutine(
            UserInOrganization user,
            StorageFileRequestInfo[] requestInfo,
            ImageDownloadOptions options,
            RemoteFileDownloadUpdate callback,
            RemoteStorageInfo? storageInfo = null)
        {
            RemoteFileDownloadOperation operation = WebRequestUtility.GetBytesFromMultipleUrls(requestInfo, callback);
            yield return operation;

            foreach (KeyValuePair<string, StorageFileInfo> kvp in operation.data)
            {
                string url = kvp.Key;
                StorageFileInfo fileInfo = kvp.Value;
                AddLoadedBytesToCache(user, url, options, fileInfo, storageInfo);

                yield return null;
            }

            operation.SetFinished();
        }

        /// <summary>
        /// Records which images exist without downloading them: each non-thumbnail path becomes a
        /// typed key with null bytes. TryAdd leaves an existing entry, with its bytes, untouched. A
        /// later full download replaces the placeholder through the indexer in
        /// AddLoadedBytesToCache.
        /// </summary>
        public IEnumerator DownloadImageNamesRoutine(
            UserInOrganization user,
            ImageType type,
            Action<RequestResult> callback = null)
        {
            string folderName = _imageContentPaths[type];
            UnityWebRequest filePathRequest = AzureWebRequest.GetBlobFilePaths(user, folderName);

            yield return filePathRequest.SendWebRequest();

            string downloadResult = EncryptionUtility.DecryptString(filePathRequest.downloadHandler.text);

            if (filePathRequest.result == UnityWebRequest.Result.Success)
            {
                Debug.Log("Download of file names success: " + downloadResult);
            }
            else
            {
                Debug.LogWarning($"Failed to find images in blob container {folderName}: {downloadResult}");
                callback?.Invoke(RequestResult.CreateError(downloadResult));
                yield break;
            }

            string[] filePaths = JArray.Parse(downloadResult).ToObject<string[]>();
            StorageFileRequestInfo[] requestInfo = GetFileRequestInfoFromFilePathsForUser(user, filePaths);

            for (int i = 0, count = requestInfo.Length; i < count; i++)
            {
                string url = requestInfo[i].url;
                if (url.Contains("thumbnails/"))
                {
                    continue;
                }

                string fileName = AzureWebRequest.GetFileNameFromAzureUrl(user, url);
                // Uses the requested type, not the type inferred from the path, so the key matches
                // what AddLoadedBytesToCache writes when images of this type are downloaded.
                string typedFileName = GetTypedFileName(fileName, type);
                _runtimeByteCache.TryAdd(typedFileName, new ImageCacheData {type = type});
            }

            callback?.Invoke(RequestResult.CreateSuccess());
        }

        /// <summary>
        /// Coroutine form of DownloadImage that appends the texture to images instead of calling
        /// back. A null name logs an error and ends without adding anything.
        /// </summary>
        public IEnumerator DownloadRoutine(
            UserInOrganization user,
            ImageType type,
            string imageName,
            List<Texture2D> images)
        {
            if (imageName == null)
            {
                Debug.LogError($"[ImageSystem] Image of type {type} is null");
                yield break;
            }

            string filePath = $"{_imageContentPaths[type]}/{imageName}";
            ImageDownloadOptions imageDownloadOptions = new ImageDownloadOptions
            {
                type = type,
                isThumbnail = false
            };

            yield return DownloadBytesOfRoutine(
                user,
                filePath,
                imageDownloadOptions,
                TextureUtility.BytesToTexture,
                images);
        }

        /// <summary>
        /// Lists the type's folder and appends to files each listed path that has no runtime cache
        /// entry. Presence is judged by typed name only; ETags are not compared. Paths containing
        /// "/thumbnails/" are skipped.
        /// </summary>
        public IEnumerator DetectImageUpdateRoutine(
            UserInOrganization user,
            ImageType type,
            List<string> files)
        {
            string directory = _imageContentPaths[type];
            UnityWebRequest request = AzureWebRequest.GetBlobFilePaths(user, directory);

            yield return request.SendWebRequest();
            string downloadResult = EncryptionUtility.DecryptString(request.downloadHandler.text);

            if (request.result != UnityWebRequest.Result.Success)
            {
                Debug.LogWarning($"Failed to find images in blob container: {downloadResult}");
                yield break;
            }

            string[] responseNames = JArray.Parse(downloadResult).ToStringArray();
            for (int i = 0; i < responseNames.Length; i++)
            {
                // GetTypedFileName drops the folders, so "images/models/chair.png" becomes
                // "chair_2.png" for a type numbered 2.
                string typedDownloadName = GetTypedFileName(responseNames[i], type);

                if (responseNames[i].Contains("/thumbnails/")) continue;

                if (!_runtimeByteCache.ContainsKey(typedDownloadName))
                {
                    // The full listed path is added, in the form the filePaths overload of
                    // DownloadImages takes.
                    files.Add(responseNames[i]);
                }
            }
        }

        /// <summary>
        /// Used by DownloadRoutine. It checks the runtime cache by file name, logs when the user
        /// has no storage, and otherwise requests the file and adds the converted bytes to list
        /// once they are cached. With a null list nothing is added, but the download and caching
        /// still happen.
        /// </summary>
        private IEnumerator DownloadBytesOfRoutine<T>(
            UserInOrganization user,
            string filePath,
            ImageDownloadOptions options,
            Func<byte[], T> converter,
            List<T> list)
        {
            string fileName = Path.GetFileName(filePath);
            if (_runtimeByteCache.TryGetValue(fileName, out ImageCacheData data))
            {
                list?.Add(converter.Invoke(data.bytes));
            }
            else if (string.IsNullOrEmpty(user.storage))
            {
                Debug.LogWarning("[ImageSystem] Failed to download image :: user has no storage");
            }
            else
            {
                var request = AzureWebRequest.GetBlobFile(user, filePath);
                yield return AwaitRequestAddingLoadedBytesToCache(user, request, options, (bytes) =>
                {
                    list?.Add(converter.Invoke(bytes));
                });
            }
        }

        /// <summary>
        /// Callback form of DownloadBytesOfRoutine. When the user has no storage, only a warning is
        /// logged and callback is never called.
        /// </summary>
        private void DownloadBytesOf<T>(
            UserInOrganization user,
            string filePath,
            ImageDownloadOptions options,
            Func<byte[], T> converter,
            Action<T> callback)
        {
            string fileName = Path.GetFileName(filePath);
            if (_runtimeByteCache.TryGetValue(fileName, out ImageCacheData data))
            {
                callback(converter.Invoke(data.bytes));
            }
            else if (string.IsNullOrEmpty(user.storage))
            {
                Debug.LogWarning("[ImageSystem] Failed to download image :: no user is currently set");
            }
            else
            {
                var request = AzureWebRequest.GetBlobFile(user, filePath);

                // Runs as a separate coroutine, so this method returns at once. The callback runs
                // when the request completes; on failure the converter receives null bytes.
                StartCoroutine(AwaitRequestAddingLoadedBytesToCache(user, request, options, (bytes) =>
                {
                    callback(converter.Invoke(bytes));
                }));
            }
        }

        /* :: Functions to add Unity types to the RuntimeByteCache :: */

        public void AddImage(string fileName, ImageType type, byte[] bytes)
        {
            // Adds bytes produced locally under the typed key. TryAdd leaves an existing entry for
            // that name and type unchanged, and nothing is written to disk.
            ImageCacheData cached = new ImageCacheData {type = type, bytes = bytes};
            string typedFileName = GetTypedFileName(fileName, type);
            _runtimeByteCache.TryAdd(typedFileName, cached);
        }

        /// <summary>
        /// Central step of every download. Empty data with a URL reloads the file saved earlier on
        /// disk under its typed name and keeps any runtime entry that already exists. Thumbnails
        /// are kept only in memory under "name.thumb". Full images replace their runtime entry and
        /// are written to disk with the response ETag in a "name_type.etag" sidecar, which
        /// GetFileRequestInfoFromFilePathsForUser reads for later requests.
        /// </summary>
        private void AddLoadedBytesToCache(
            UserInOrganization user,
            string url,
            ImageDownloadOptions options,
            StorageFileInfo fileInfo,
            RemoteStorageInfo? storageInfo = null)
        {
            byte[] downloadData = fileInfo.data;
            string fileName = storageInfo.HasValue
                ? AzureWebRequest.GetFileNameFromAzureUrl(storageInfo.Value, url)
                : AzureWebRequest.GetFileNameFromAzureUrl(user, url);

            // Null or zero-length data is taken as a download that brought no bytes, so the
            // previous copy on disk is used instead.
            if (downloadData == null || downloadData.Length == 0)
            {
                if (string.IsNullOrEmpty(url))
                {
                    Debug.LogWarning(
                        "Trying to add empty bytes to cache for empty url. This likely means the image failed to download.");
                    return;
                }

                //This data was not successfully downloaded, attempt to load it from cache
                string typedFileName = GetTypedFileName(fileName, options.type);
                string fileFolder = Path.Combine(IMAGE_CACHE_FOLDER, typedFileName);
                string cachePathToCheck = _cache.GetCachePathForUser(user, fileFolder);
                byte[] cacheBytes = _cache.ReadBytesFromCache(cachePathToCheck);

                ImageCacheData data = new ImageCacheData {type = options.type, bytes = cacheBytes};

                // TryAdd keeps an entry already in memory, including a name-only placeholder whose
                // bytes are null.
                _ = _runtimeByteCache.TryAdd(typedFileName, data);
                return;
            }

            //Since nothing is stored in the cache, create this path to store new data
            var cacheData = new ImageCacheData {type = options.type, bytes = downloadData};

            //Store image files to cache and add to runtime cache dict
            if (options.isThumbnail)
            {
                // "chair.png" becomes "chair.thumb". The type is not part of a thumbnail key, so
                // the same name under two types shares one key, and the first one added stays.
                string thumbnailName = Path.ChangeExtension(fileName, THUMBNAIL_EXTENSION);
                _runtimeByteCache.TryAdd(thumbnailName, cacheData);
            }
            else
            {
                string typedFileName = GetTypedFileName(fileName, options.type);
                // "chair_2.png" gives "chair_2.etag", the sidecar that InitializeRuntimeCache
                // skips and GetFileRequestInfoFromFilePathsForUser reads.
                string metaFileName = Path.GetFileNameWithoutExtension(typedFileName) + ".etag";

                //Add or replace the runtime cache entry
                _runtimeByteCache[typedFileName] = cacheData;
                string fileFolder = Path.Combine(IMAGE_CACHE_FOLDER, typedFileName);
                string metaFileFolder = Path.Combine(IMAGE_CACHE_FOLDER, metaFileName);

                _cache.StoreBytesToCache(user, downloadData, fileFolder);
                _cache.StoreTextToCache(user, fileInfo.etag, metaFileFolder, false);
            }
        }

        /// <summary>
        /// Sends a single request. On failure it logs the URL without its query string and passes
        /// null to callback. On success the bytes and the ETag header are cached before callback
        /// receives the bytes.
        /// </summary>
        private IEnumerator AwaitRequestAddingLoadedBytesToCache(
            UserInOrganization user,
            UnityWebRequest request,
            ImageDownloadOptions options,
            Action<byte[]> callback)
        {
            yield return request.SendWebRequest();

            if (request.result != UnityWebRequest.Result.Success)
            {
                string urlWithoutQuery = request.url?.Split('?')[0];
                Debug.LogWarning(
                    $"[ImageSystem] Failed to download image from {urlWithoutQuery} :: {request.error}");
                callback?.Invoke(null);
                yield break;
            }

            byte[] data = request.downloadHandler.data;
            string etag = request.GetResponseHeader("ETag");

            var info = new StorageFileInfo {data = data, etag = etag};
            // No storage info is passed, so the file name is resolved against the user's storage.
            AddLoadedBytesToCache(user, request.url, options, info);

            callback?.Invoke(data);
        }

        #endregion
        #region Private Methods

        private void OnLoggedOut()
        {
            ClearRuntimeCache();
        }

        /// <summary>
        /// Loads the signed-in user's disk cache into memory; entries already present are kept.
        /// </summary>
        private void OnAuthenticationSuccessful(string userName)
        {
            UserInOrganization user = _authentication.currentUser;
            InitializeRuntimeCache(user);
        }

        private void OnLicenseCheckFailed(string reason)
        {
            // A failed license check or activation clears the memory caches just as logging out
            // does.
            ClearRuntimeCache();
        }

        #endregion

        /// <summary>
        /// Settings for a batch of downloads. type sets the cache key suffix and the stored type,
        /// and isThumbnail selects memory-only storage under a .thumb key.
        /// </summary>
        private struct ImageDownloadOptions
        {
            public ImageType type;
            public bool isThumbnail;
        }

        /// <summary>
        /// One runtime cache value; bytes is null for placeholders from DownloadImageNamesRoutine.
        /// </summary>
        private struct ImageCacheData
        {
            public ImageType type;
            public byte[] bytes;
        }

        /// <summary>
        /// Inserts the type number before the extension and drops folders, so
        /// "images/models/chair.png" with a type numbered 2 gives "chair_2.png".
        /// </summary>
        private static string GetTypedFileName(string fileName, ImageType type)
        {
            string nameOnly = Path.GetFileNameWithoutExtension(fileName);

            string extension = Path.GetExtension(fileName);
            string typedFileName = $"{nameOnly}_{(int) type}{extension}";
            return typedFileName;
        }

        /// <summary>
        /// Types a name by the folder of its storage path rather than by a requested type.
        /// </summary>
        private static string GetTypedFileNameFromFilePath(string fileName, string filePath)
        {
            ImageType type = GetImageTypeFromFilePath(filePath);
            string typedFileName = GetTypedFileName(fileName, type);
            return typedFileName;
        }

        /// <summary>
        /// Splits the storage path on '/'. "user-uploads/..." gives UserUploadedImage; otherwise
        /// the second segment decides, so "images/models/chair.png" gives ModelImage and
        /// "images/logo.png" gives LogoImage. Paths with fewer than two segments, or with an
        /// unknown second segment, default to InteractableImage.
        /// </summary>
        private static ImageType GetImageTypeFromFilePath(string filePath)
        {
            string[] components = filePath.Split("/");
            if (components.Length < 2)
            {
                return ImageType.InteractableImage;
            }

            if (components[0] == "user-uploads")
            {
                return ImageType.UserUploadedImage;
            }

            switch (components[1])
            {
                case "interactablegroups":
                    return ImageType.InteractableGroupImage;
                case "interactables":
                    return ImageType.InteractableImage;
                case "models":
                    return ImageType.ModelImage;
                case "logo.png":
                    return ImageType.LogoImage;
                default:
                    return ImageType.InteractableImage;
            }
        }

        /// <summary>
        /// Builds one request per path as "{storage url}/{storage name}/{path}{sas token}", with
        /// the token appended and no separator. It attaches the ETag saved from the last download
        /// of that file, or null when none exists. The sidecar name comes from the type implied by
        /// the path, so "images/models/chair.png" looks for "chair_2.etag" when ModelImage is
        /// numbered 2.
        /// </summary>
        private StorageFileRequestInfo[] GetFileRequestInfoFromFilePathsForUser(
            UserInOrganization user,
            string[] filePaths)
        {
            string baseStorageUrl = user.blob_storage_url;
            string sasToken = user.blob_storage_sas_token;
            string userBlobStorage = user.storage;

            var infoList = new List<StorageFileRequestInfo>();
            foreach (string filePath in filePaths)
            {
                var info = new StorageFileRequestInfo();

                string downloadUrl = $"{baseStorageUrl}/{userBlobStorage}/{filePath}{sasToken}";

                info.url = downloadUrl;

                string fileName = GetTypedFileNameFromFilePath(AzureWebRequest.GetFileNameFromAzureUrl(user, downloadUrl), filePath);
                var metaFileName = Path.GetFileNameWithoutExtension(fileName) + ".etag";

                string fileFolder = Path.Combine(IMAGE_CACHE_FOLDER, metaFileName);
                string cachePath = _cache.GetCachePathForUser(user, fileFolder);
                string fullCachePath = Path.Combine(CacheSystem.cacheDirectory, cachePath);

                if (File.Exists(fullCachePath))
                {
                    string existingFileEtag = File.ReadAllText(fullCachePath);
                    info.etag = existingFileEtag;
                }
                else
                {
                    info.etag = null;
                }

                infoList.Add(info);
            }

            return infoList.ToArray();
        }

        /// <summary>
        /// Same as the user overload, but the URL and file-name resolution use the public storage
        /// info. ETag sidecars are still looked up in the user's own disk cache.
        /// </summary>
        private StorageFileRequestInfo[] GetFileRequestInfoFromFilePathsForUser(
            UserInOrganization user,
            RemoteStorageInfo storageInfo,
            string[] filePaths)
        {
            string baseStorageUrl = storageInfo.storageUrl;
            string sasToken = storageInfo.sasToken;
            string userBlobStorage = storageInfo.storageName;

            var infoList = new List<StorageFileRequestInfo>();
            foreach (string filePath in filePaths)
            {
                var info = new StorageFileRequestInfo();

                string downloadUrl = $"{baseStorageUrl}/{userBlobStorage}/{filePath}{sasToken}";

                info.url = downloadUrl;

                string fileName = GetTypedFileNameFromFilePath(AzureWebRequest.GetFileNameFromAzureUrl(storageInfo, downloadUrl), filePath);
                var metaFileName = Path.GetFileNameWithoutExtension(fileName) + ".etag";

                string fileFolder = Path.Combine(IMAGE_CACHE_FOLDER, metaFileName);
                string cachePath = _cache.GetCachePathForUser(user, fileFolder);
                string fullCachePath = Path.Combine(CacheSystem.cacheDirectory, cachePath);

                if (File.Exists(fullCachePath))
                {
                    string existingFileEtag = File.ReadAllText(fullCachePath);
                    info.etag = existingFileEtag;
                }
                else
                {
                    info.etag = null;
                }

                infoList.Add(info);
            }

            return infoList.ToArray();
        }

        /// <summary>
        /// Removes the type suffix that GetTypedFileName added by cutting from the last underscore
        /// up to the extension, so "my_chair_2.png" gives "my_chair.png". A name with no underscore
        /// makes Substring throw ArgumentOutOfRangeException. Callers skip .thumb keys, which carry
        /// no type suffix.
        /// </summary>
        private static string GetUntypedFileName(string typedFileName)
        {
            string extension = Path.GetExtension(typedFileName);
            int underscoreIndex = typedFileName.LastIndexOf('_');
            string untypedFileName = typedFileName.Substring(0, underscoreIndex) + extension;
            return untypedFileName;
        }
    }
}
