using System;
using System.Text;
using Echo.Networking;
using Echo.Shared.Api;
using Newtonsoft.Json.Linq;
using OpenUtility;
using OpenUtility.Data;
using OpenUtility.Data.Addressable;
using OpenUtility.DelayedExecution;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace Echo.Platform.Systems
{
    public class AddressableContentSystem: EchoSystem
    {
        public const string DEV_STORAGE_URL = "https://storage-dev.example/";
        public const string PROD_STORAGE_URL = "https://storage-prod.example/";

        #region MonoBehaviour Methods

        private void Awake()
        {
            // The AddressableContentManager class is static to provide global access.
            AddressableContentManager.EnableSasTokenUsage(AddressableWebRequestTransformer.GetSasTokenForApp, DEV_STORAGE_URL, PROD_STORAGE_URL);
        }

        private void Start()
        {
            var authenticationSystem = EchoApp.GetSharedSystem<AuthenticationSystem>(false);
            if (authenticationSystem == null) return;
            authenticationSystem.LoggedOut += OnLoggedOut;
        }

        private void OnDestroy()
        {
            AddressableContentManager.DisableSasTokenUsage();
        }

        #endregion
        
        #region Public Access
        
        /// <summary>
        /// Will preload an addressable game object and place it in the cache so it will be ready at runtime. (FVX-495 Provide feedback to user on 3D model loading progress)
        /// </summary>
        /// <param name="key">The key of the asset as seen in the scenario. Will be compared against both the address as well as it's label</param>
        public void PreloadAddressablePrefab(string key, Action<RequestResult> callback = null)
        {
            if (!gameObject.TryGetComponent(out AddressablePrefabPreloader preloader))
            {
                preloader = gameObject.AddComponent<AddressablePrefabPreloader>();
            }
            else
            {
                preloader.ReInitialize();
            }
            
            preloader.PreloadPrefabAsset(key, callback);
        }

        public bool DownloadContentCatalog(UserInOrganization user, Action<RequestResult> callback)
        {
            return AddressableContentManager.DownloadContentCatalog(GetDefaultCatalogPath(user), callback);
        }
        
        public bool LoadContentCatalog(UserInOrganization user, Action<RequestResult> callback)
        {
            return AddressableContentManager.LoadContentCatalog(GetDefaultCatalogPath(user), callback);
        }

        public void LoadPublicAsset<T>(PublicContentType type, string key, UserInOrganization user, Action<DataRequestResult<T>> callback, Action<DownloadStatus> statusCallback = null)
        {
            var contentSystem = EchoApp.GetSharedSystem<ContentSystem>(false);
            if (contentSystem.publicStorageInfo.TryGetValue(type, out var storageInfo))
            {
                var storageUrl = storageInfo.storageUrl;
                var storageName = storageInfo.storageName;
                var catalogPath = GetCatalogPath(storageUrl, storageName);
                LoadAsset(catalogPath, key, callback, statusCallback);
            }
            else
            {
                //Maybe it's an AI development account
                if (user.IsAIDevelopmentAccount())
                {
                    var storageUrl = user.blob_storage_url;
                    var storageName = user.storage;
                    var catalogPath = GetCatalogPath(storageUrl, storageName);
                    LoadAsset(catalogPath, key, callback, statusCallback);
                    return;
                }
                contentSystem.DownloadPublicStorageInfo(type, user, (request) =>
                {
                    var decryptedBody = EncryptionUtility.DecryptString(request.downloadHandler.text);

                    var requestResult = request.result == UnityWebRequest.Result.Success;

                    if (!requestResult)
                        return;

                    var json = JObject.Parse(decryptedBody);
                    var storageUrl = json["storageUrl"].ToString();
                    var storageName = json["storageName"].ToString();
                    var catalogPath = GetCatalogPath(storageUrl, storageName);
                    LoadAsset(catalogPath, key, callback, statusCallback);
                    
                    request.Dispose();
                });
            }
        }
        
        
        public void LoadAsset<T>(string catalogPath, string key, Action<DataRequestResult<T>> callback, Action<DownloadStatus> statusCallback = null)
        {
            if (AddressableContentManager.HasLoadedCatalog(catalogPath))
            {
                //Wait for an operation that loads the asset asynchronously. This is a utility class that provides support for
                //handling asynchronous operations that provide feedback on the download status. This is useful when downloading
                //from remote addressable locations.
                var operationHandle = Addressables.LoadAssetAsync<T>(key);
                WaitFor.Operation(operationHandle, (result) =>
                {
                    if (result.success)
                    {
                        callback?.Invoke(DataRequestResult<T>.CreateSuccess(result.data));
                        return;
                    }

                    Debug.LogError($"[{nameof(AddressableContentSystem)}] Failed to load {typeof(T).Name} asset with key {key}: {result.error}");
                    
                    callback?.Invoke(DataRequestResult<T>.CreateError($"Failed to load {typeof(T).Name} asset with key {key}: {result.error}"));
                }, statusCallback);
                return;
            }

            //The content may be live, so we need to download the most up-to-date version of the catalog that is available. The current approach is to download
            //a new catalog once per session, and only when content from that catalog is used. This is useful for remote content that may be updated at any time.
            AddressableContentManager.DownloadContentCatalog(catalogPath, (result) =>
            {
                //If the download was a success, load the asset from the catalog
                if (result.success)
                {
                    var operationHandle = Addressables.LoadAssetAsync<T>(key);
                    WaitFor.Operation(operationHandle, (result) =>
                    {
                        if (result.success)
                        {
                            callback?.Invoke(DataRequestResult<T>.CreateSuccess(result.data));
                            return;
                        }

                        Debug.LogError($"[{nameof(AddressableContentSystem)}] Failed to load {typeof(T).Name} asset with key {key}: {result.error}");
                        
                        callback?.Invoke(DataRequestResult<T>.CreateError($"Failed to load {typeof(T).Name} asset with key {key}: {result.error}"));
                    }, statusCallback);
                    return;
                }

                Debug.LogError($"Failed to download catalog at path {catalogPath}: {result.error}");
                callback?.Invoke(DataRequestResult<T>.CreateError(result.error));
            });
        }
        
        public void DownloadPublicContent(PublicContentType type, UserInOrganization user, Action<RequestResult> callback, Action<DownloadStatus> statusCallback = null)
        {
            var contentSystem = EchoApp.GetSharedSystem<ContentSystem>(false);
            
            if (contentSystem.publicStorageInfo.TryGetValue(type, out var storageInfo))
            {
                var storageUrl = storageInfo.storageUrl;
                var storageName = storageInfo.storageName;
                var catalogPath = GetCatalogPath(storageUrl, storageName);
                DownloadContent(catalogPath, callback, statusCallback);
            }
            else
            {
                contentSystem.DownloadPublicStorageInfo(type, user, (request) =>
                {
                    var decryptedBody = EncryptionUtility.DecryptString(request.downloadHandler.text);

                    var requestResult = request.result == UnityWebRequest.Result.Success;

                    if (!requestResult)
                        return;

                    var json = JObject.Parse(decryptedBody);
                    var storageUrl = json["storageUrl"].ToString();
                    var storageName = json["storageName"].ToString();
                    var catalogPath = GetCatalogPath(storageUrl, storageName);
                    DownloadContent(catalogPath, callback, statusCallback);
                    
                    request.Dispose();
                });
            }
        }
        
        /// <summary>
        /// Will download all addressable content associated with the user's default catalog. (FVX-458 Allow catalog to be defined by organisation)
        /// </summary>
        /// <param name="user"></param>
        /// <param name="callback">Called when the download has completed or resulted in error</param>
        /// <param name="statusCallback">Called throughout the process of the download</param>
        public void DownloadContent(UserInOrganization user, Action<RequestResult> callback, Action<DownloadStatus> statusCallback = null)
        {
            var catalogPath = GetDefaultCatalogPath(user);
            DownloadContent(catalogPath, callback, statusCallback);
        }
        
        /// <summary>
        /// Will download all addressable content associated with the passed catalog.
        /// </summary>
        /// <param name="catalogPath"></param>
        /// <param name="callback">Called when the download has completed or resulted in error</param>
        /// <param name="statusCallback">Called throughout the process of the download</param>
        public void DownloadContent(string catalogPath, Action<RequestResult> callback, Action<DownloadStatus> statusCallback = null)
        {
            // Only dynamically load the catalog if it has not already been cached. We add the catalog hash as a parameter to the url, so the
            // catalog is forcible evicted from cache when updated content is available. We need the updated catalog hash to check if the
            // associated content is already cached (and calculate it's download size), so updated catalogs should always be loaded prior to
            // download. However, if an updated catalog has already been used to evict a cached result, loaded and then unloaded, it may still
            // exist within cache and result in duplicate catalogs being loaded. We avoid this duplication by checking if the catalog has already
            // previously been loaded in this session.
            if (AddressableContentManager.HasLoadedCatalog(catalogPath))
            {
                AddressableContentManager.DownloadContent(catalogPath, callback, statusCallback);
                return;
            }

            //The content may be live, so we need to download the most up-to-date version of the catalog that is available. The current approach is to download
            //a new catalog once per session, and only when content from that catalog is used. This is useful for remote content that may be updated at any time.
            AddressableContentManager.DownloadContentCatalog(catalogPath, (result) =>
            {
                //If the download was a success, lets download all of the content in the catalog
                if (result.success)
                {
                    AddressableContentManager.DownloadContent(catalogPath, callback, statusCallback);
                    return;
                }

                Debug.LogError($"Failed to download catalog at path {catalogPath}: {result.error}");
                callback?.Invoke(RequestResult.CreateError(result.error));
            });
        }
        
        #endregion

        #region Shared Helpers

        public static string GetDefaultCatalogPath(UserInOrganization user)
        {
            if(!user.UsesPublicStorage()){
                return GetCatalogPath(user.blob_storage_url, user.storage);
            }
            
            if(user.IsIndividualAccount()){
                var storageName = ContentSystem.GetDefaultStorageNameForIndividualUser();
                return GetCatalogPath(user.blob_storage_url, storageName);
            }
            
            if(user.IsTeamAccount()){
                var storageName = ContentSystem.GetDefaultStorageNameForTeamUser();
                return GetCatalogPath(user.blob_storage_url, storageName);
            }

            Debug.LogWarning($"organization name '{user.organization}' is part of public storage but does not follow individual/team naming convention. Using organization storage.");
            
            return GetCatalogPath(user.blob_storage_url, user.storage);
        }
        
        /// <summary>
        /// Returns the path to the catalog in the given storage.
        /// </summary>
        /// <param name="storageUrl"></param>
        /// <param name="storageName"></param>
        /// <returns></returns> 
        public static string GetCatalogPath(string storageUrl, string storageName)
        {
            const string STANDARD_STANDALONE_WINDOWS = "standalonewindows64";
            var builder = new StringBuilder();
            builder.Append($"{storageUrl}/");
            builder.Append($"{storageName}/");
            builder.Append($"{STANDARD_STANDALONE_WINDOWS}/");
            builder.Append($"catalog.json");
            return builder.ToString();
        }
        
        #endregion
        
        private void OnLoggedOut()
        {
            //Clear the local cache of addressable content, so subsequent users cannot access this user's private content.
            AddressableContentManager.ClearRuntimeCache();
        }
    }
}
