/*
 * Holds model lists per ContentType and the promised environment preview settings. Lists come
 * either from a server request, whose body is decrypted, cached per user for organization content,
 * and parsed, or from the per-user cache file read synchronously or asynchronously. Every path
 * ends in LoadModelListFromJson, which replaces the stored array for that type and reports it
 * through the callback. The query methods only read what has been loaded: the untyped variants
 * merge all types, and the typed ones return one entry. Preview settings come from
 * AddressableContentSystem and are either set or added onto the existing value.
 */
using Echo.Networking;
using Echo.Platform;
using Echo.Platform.Systems;
using Echo.Scenario;
using Echo.Shared.Api;
using Echo.Shared.Settings;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.ResourceManagement.AsyncOperations;
using Utilities.Async;
using OpenUtility.Data;

namespace Echo
{
    public class ModelSystem : EchoSystem
    {
        [SerializeField] private SkyBoxEnvironmentDataSet _skyBoxEnvironments;
        private string _cachedModelsJson;
        /// <summary>
        /// One array per content type; a later load of the same type overwrites the earlier one.
        /// </summary>
        private readonly Dictionary<ContentType, ModelData[]> _loadedModels = new Dictionary<ContentType, ModelData[]>();

        /// <summary>
        /// The first successful load sets the value, and later loads call Add on the existing
        /// settings.
        /// </summary>
        public Promised<EnvironmentPreviewSettings> PreviewSettings { get; } = new Promised<EnvironmentPreviewSettings>();

        private const string CACHE_FILE_NAME = "Models.cache";

        public ModelData[] GetLoadedModels()
        {
            // Three cases: nothing loaded gives an empty array, a lone organization entry is
            // returned as the stored array itself, and otherwise all arrays are concatenated in
            // dictionary enumeration order, e.g. 3 organization models and 2 public ones give 5.
            if(_loadedModels.Count == 0)
            {
                return Array.Empty<ModelData>();
            }

            if(_loadedModels.Count == 1 && _loadedModels.TryGetValue(ContentType.ORGANIZATION, out var organizationModels))
            {
                return organizationModels;
            }

            return _loadedModels
                .SelectMany(entry => entry.Value)
                .ToArray();
        }

        public ModelData[] GetLoadedModels(ContentType type)
        {
            // Returns the stored array instance, or an empty array when that type was never
            // loaded.
            if(!_loadedModels.TryGetValue(type, out var models))
            {
                return Array.Empty<ModelData>();
            }

            return models;
        }

        public string[] GetLoadedModelIdentifiers()
        {
            var loadedModels = GetLoadedModels();

            if (loadedModels == null || loadedModels.Length == 0)
            {
                return Array.Empty<string>();
            }

            // Identifiers keep the order of the merged list, so duplicates across types appear
            // twice.
            return loadedModels
                .Select(m => m.modelIdentifier)
                .ToArray();
        }

        public string[] GetLoadedModelIdentifiers(ContentType type)
        {
            var loadedModels = GetLoadedModels(type);

            if (loadedModels == null || loadedModels.Length == 0)
            {
                return Array.Empty<string>();
            }

            return loadedModels
                .Select(m => m.modelIdentifier)
                .ToArray();
        }

        public void DownloadModels(
            UserInOrganization user,
            ContentType type = ContentType.ORGANIZATION,
            Action<DataRequestResult<ModelData[]>> callback = null
        )
        {
            // Results arrive only through the callback, and the coroutine is tied to this
            // component's lifetime.
            StartCoroutine(DownloadRoutine(user, type, callback));
        }

        public void LoadEnvironmentPreviewSettings(
            UserInOrganization user,
            Action<RequestResult> callback,
            Action<DownloadStatus> statusCallback = null
        )
        {
            var addressableSystem = EchoApp.GetSharedSystem<AddressableContentSystem>();
            if (addressableSystem != null)
            {
                // Asks for the public AI asset keyed "EnvironmentPreviewSettings"; statusCallback
                // is passed through for progress reports.
                addressableSystem.LoadPublicAsset<EnvironmentPreviewSettings>(PublicContentType.AI, "EnvironmentPreviewSettings", user, result =>
                {
                    if (result.success)
                    {
                        Debug.Log("Successfully downloaded environment preview settings.");
                        if (PreviewSettings.HasValue)
                        {
                            PreviewSettings.Value.Add(result.data);
                        }
                        else
                        {
                            PreviewSettings.Value = result.data;
                        }
                        callback?.Invoke(RequestResult.CreateSuccess());
                    }
                    else
                    {
                        Debug.LogError($"Failed to download environment preview settings: {result.error}");
                        callback?.Invoke(RequestResult.CreateError(result.error));
                    }
                }, statusCallback);
            }
            else
            {
                Debug.LogError($"Cannot load environment preview settings, AddressableContentSystem not found.");
                callback?.Invoke(RequestResult.CreateError("AddressableContentSystem not found."));
            }
        }

        /// <summary>
        /// The cache file name does not depend on type, and the file is written only for
        /// organization downloads, yet its contents are stored under whatever type is passed here.
        /// </summary>
        public void LoadModelListFromFileCache(
            UserInOrganization user,
            ContentType type = ContentType.ORGANIZATION,
            Action<DataRequestResult<ModelData[]>> callback = null
        )
        {
            var cacheSystem = EchoApp.GetSharedSystem<CacheSystem>();
            // A missing file is reported through the callback as an error rather than thrown.
            if(!cacheSystem.FileExists(user, CACHE_FILE_NAME))
            {
                Debug.Log("[ModelSystem] No model list in cache");
                callback?.Invoke(DataRequestResult<ModelData[]>.CreateError("No model list in cache"));
                return;
            }

            var cachePath = cacheSystem.GetCachePathForUser(user, CACHE_FILE_NAME);
            string json = cacheSystem.ReadTextFromCache(cachePath);
            
            // An empty or null read is treated as a failed read.
            if (string.IsNullOrEmpty(json))
            {
                Debug.LogError("[ModelSystem] Failed to read model list from cache.");
                callback?.Invoke(DataRequestResult<ModelData[]>.CreateError("Failed to read model list from cache"));
                return;
            }

            Debug.Log("[ModelSystem] Successfully read cached model list");
            _cachedModelsJson = json;
            LoadModelListFromJson(_cachedModelsJson, type, callback);
        }

        public async Task LoadModelListFromFileCacheAsync(
            UserInOrganization user,
            ContentType type = ContentType.ORGANIZATION,
            Action<DataRequestResult<ModelData[]>> callback = null
        )
        {
            // Switches to the Unity main thread before touching shared systems; the second switch
            // after the read makes sure logging, storing and the callback also run there.
            await Awaiters.UnityMainThread;

            var cacheSystem = EchoApp.GetSharedSystem<CacheSystem>();
            if (!cacheSystem.FileExists(user, CACHE_FILE_NAME))
            {
                Debug.Log("[ModelSystem] No model list in cache");
                callback?.Invoke(DataRequestResult<ModelData[]>.CreateError("No model list in cache"));
                return;
            }

            var cachePath = cacheSystem.GetCachePathForUser(user, CACHE_FILE_NAME);
            string json = await cacheSystem.ReadTextFromCacheAsync(cachePath);

            await Awaiters.UnityMainThread;

            if (string.IsNullOrEmpty(json))
            {
                Debug.LogError("[ModelSystem] Failed to read model list from cache.");
                callback?.Invoke(DataRequestResult<ModelData[]>.CreateError("Failed to read model list from cache"));
                return;
            }

            Debug.Log("[ModelSystem] Successfully read cached model list");
            _cachedModelsJson = json;
            LoadModelListFromJson(_cachedModelsJson, type, callback);
        }

        /// <summary>
        /// Public IEnumerator, so a caller can also yield it directly inside its own coroutine and
        /// wait for completion.
        /// </summary>
        public IEnumerator DownloadRoutine(
            UserInOrganization user,
            ContentType type = ContentType.ORGANIZATION,
            Action<DataRequestResult<ModelData[]>> callback = null
        )
        {
            using (UnityWebRequest www = GetModelDataRequestForContentType(user, type))
            {
                yield return www.SendWebRequest();

                // Both a transport success and exactly status 200 are required, so for example a
                // 204 counts as a failure.
                if (www.result != UnityWebRequest.Result.Success || www.responseCode != 200)
                {
                    Debug.LogError("[ModelSystem] Failed retrieving model list: " + www.error);
                    callback?.Invoke(DataRequestResult<ModelData[]>.CreateError(www.error));
                }
                else
                {
                    Debug.Log("[ModelSystem] Successfully downloaded model list");
                    // The response body is encrypted; the decrypted text is what gets cached and
                    // parsed.
                    var downloadedJson = EncryptionUtility.DecryptString(www.downloadHandler.text);
                    if (type == ContentType.ORGANIZATION)
                        EchoApp.GetSharedSystem<CacheSystem>().StoreTextToCache(user, downloadedJson, CACHE_FILE_NAME);
                    LoadModelListFromJson(downloadedJson, type, callback);
                }
            }
        }

        private void LoadModelListFromJson(
            string json,
            ContentType type,
            Action<DataRequestResult<ModelData[]>> callback = null
        )
        {
            // The callback receives the same array instance that is now stored for this type.
            var data = ScenarioJsonUtility.GetModelListFromJson(json);
            _loadedModels[type] = data;
            callback?.Invoke(DataRequestResult<ModelData[]>.CreateSuccess(data));
        }

        /// <summary>
        /// Searches the merged list of all types and returns the first match, or default when
        /// nothing matches or nothing is loaded.
        /// </summary>
        public ModelData GetLoadedModelByIdentifier(string modelIdentifier)
        {
            var loadedModels = GetLoadedModels();

            if (loadedModels == null || loadedModels.Length == 0)
            {
                return default;
            }

            return loadedModels
                .FirstOrDefault(m => m.modelIdentifier == modelIdentifier);
        }

        private UnityWebRequest GetModelDataRequestForContentType(UserInOrganization user, ContentType type)
        {
            switch(type)
            {
                // Organization requests take only the user; public requests add query parameters.
                case ContentType.ORGANIZATION:
                    return AzureFunctionsRequest.Get(user, "GetModelList");

                default:
                {
                    var parameters = new Dictionary<string, object>
                    {
                        {"license_type", user.licensetype},
                    };

                    if (type == ContentType.PUBLIC_AI)
                    {
                        // PublicContentType.AI becomes the parameter value "ai".
                        parameters.Add("content_type", PublicContentType.AI.ToString().ToLower());
                    }
                    else
                    {
                        // Any other type throws while the request is being built, before anything
                        // is sent, so DownloadRoutine never invokes its callback for it.
                        throw new ArgumentOutOfRangeException(nameof(type), type, null);
                    }

                    return AzureFunctionsRequest.Get(user, parameters, "GetPublicModelData");
                }
            }
        }
    }
}
