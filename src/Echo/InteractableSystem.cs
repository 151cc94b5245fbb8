using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Networking;
using Cysharp.Threading.Tasks;
using Echo.Networking;
using Echo.Scenario;
using Echo.Shared.Api;
using OpenUtility.Data;
using File = System.IO.File;

namespace Echo {
    public class InteractableSystem : EchoSystem {
        #region Fields

        private string _cachedInteractablesJson;
        private string _downloadedInteractableJson;
        private const string CACHE_FILE_NAME = "Interactables.cache";

        #endregion
        #region Properties

        public bool HasLoadedInteractables => _loadedInteractables != null && _loadedInteractables.Count > 0;

        #endregion
        #region Public Methods

        /// <summary>
        /// Retrieve all interactables of all content types.
        /// </summary>
        public InteractableData[] GetLoadedInteractables() {
            if (_loadedInteractables.Count == 0) {
                return Array.Empty<InteractableData>();
            }
            if (_loadedInteractables.Count == 1
                && _loadedInteractables.TryGetValue(ContentType.ORGANIZATION, out var organizationInteractables)) {
                return organizationInteractables;
            }
            return _loadedInteractables
                .SelectMany(entry => entry.Value)
                .ToArray();
        }
        
        /// <summary>
        /// Retrieve the interactables of a given content type.
        /// If the type is invalid or the list hasn't been loaded yet, this function returns an empty array.
        /// </summary>
        /// <param name="type">Content type to load interactables for</param>
        public InteractableData[] GetLoadedInteractables(ContentType type) {
            return _loadedInteractables.TryGetValue(type, out var loadedInteractables) 
                ? loadedInteractables 
                : Array.Empty<InteractableData>();
        }

        /// <summary>
        /// Retrieve all interactable groups of all content types.
        /// </summary>
        public InteractableGroup[] GetLoadedInteractableGroups() {
            if (_loadedInteractableGroups.Count == 0) {
                return Array.Empty<InteractableGroup>();
            }
            if (_loadedInteractableGroups.Count == 1
                && _loadedInteractableGroups.TryGetValue(ContentType.ORGANIZATION, out var organizationInteractableGroups)) {
                return organizationInteractableGroups;
            }
            return _loadedInteractableGroups
                .SelectMany(entry => entry.Value)
                .ToArray();
        }

        /// <summary>
        /// Retrieve the interactable groups of a given content type.
        /// If a group list for the given type hasn't been loaded yet, this function returns an empty array.
        /// </summary>
        public InteractableGroup[] GetLoadedInteractableGroups(ContentType type) {
            return _loadedInteractableGroups.TryGetValue(type, out var groups) 
                ? groups 
                : Array.Empty<InteractableGroup>();
        }

        /// <summary>
        /// Retrieve all interactable creation data of all content types.
        /// </summary>
        public InteractableCreateData[] GetLoadedCreationData() {
            if (_loadedCreationData.Count == 0) {
                return Array.Empty<InteractableCreateData>();
            }
            if (_loadedCreationData.Count == 1
                && _loadedCreationData.TryGetValue(ContentType.ORGANIZATION, out var organizationCreateData)) {
                return organizationCreateData;
            }
            return _loadedCreationData
                .SelectMany(entry => entry.Value)
                .ToArray();
        }

        /// <summary>
        /// Retrieve the interactable creation data for a given content type.
        /// If the creation data hasn't been loaded yet for the given type, this function returns an empty array.
        /// </summary>
        public InteractableCreateData[] GetLoadedCreationData(ContentType type) {
            return _loadedCreationData.TryGetValue(type, out var creationData) 
                ? creationData 
                : Array.Empty<InteractableCreateData>();
        }
        
        /// <summary>
        /// Retrieve an interactable instance from the cached list via interactable identifier.
        /// </summary>
        public InteractableData GetInteractableByIdentifier(string interactableIdentifier) {
            foreach (var interactable in GetLoadedInteractables()) {
                if (interactable.interactableIdentifier == interactableIdentifier) {
                    return interactable;
                }
            }
            return default;
        }

        /// <summary>
        /// Retrieve an array of interactables referred to by the given relation creation data.
        /// </summary>
        public InteractableData[] GetInteractablesForRelation(RelationCreationData[] creationData) {
            if (creationData.Length == 0) {
                return Array.Empty<InteractableData>();
            }
            HashSet<InteractableData> interactables = new HashSet<InteractableData>();
            foreach (RelationCreationData data in creationData) {
                var parentInteractable = GetInteractableByIdentifier(data.parentIdentifier);
                if (parentInteractable.IsValid() && parentInteractable.HasParameters()) {
                    interactables.Add(parentInteractable);
                }
                var childInteractable = GetInteractableByIdentifier(data.childIdentifier);
                if (childInteractable.IsValid() && childInteractable.HasParameters()) {
                    interactables.Add(childInteractable);
                }
            }
            return interactables.ToArray();
        }

        /// <summary>
        /// Check if an interactable has any relations to other interactables.
        /// </summary>
        public bool ContainsRelationsWithOtherInteractables(
            string interactableIdentifier,
            RelationCreationData[] creationData)
        {
            foreach (RelationCreationData data in creationData) {
                bool interactableIsParent = data.parentIdentifier == interactableIdentifier;
                if (interactableIsParent) {
                    var child = GetInteractableByIdentifier(data.childIdentifier);
                    if (child.IsValid()) {
                        return true;
                    }
                }
                else {
                    bool interactableIsChild = data.childIdentifier == interactableIdentifier; 
                    if  (interactableIsChild) {
                        var parent = GetInteractableByIdentifier(data.parentIdentifier);
                        if (parent.IsValid()) {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Download a list of interactables belonging to a given user's license.
        /// </summary>
        /// <param name="user">User to get interactables for</param>
        /// <param name="type">Organization or public interactables</param>
        /// <param name="callback">Callback of parsed interactable data array</param>
        public void DownloadInteractables(
            UserInOrganization user,
            ContentType type = ContentType.ORGANIZATION,
            Action<DataRequestResult<InteractableData[]>> callback = null)
        {
            StartCoroutine(DownloadRoutine(user, type, callback));
        }

        /// <summary>
        /// Download a list of interactable groups belonging to a given user's license.
        /// </summary>
        /// <param name="user">User to get groups for</param>
        /// <param name="type">Organization or public groups</param>
        /// <param name="callback">Callback of parsed interactable group data array</param>
        public void DownloadGroups(
            UserInOrganization user,
            ContentType type = ContentType.ORGANIZATION,
            Action<DataRequestResult<InteractableGroup[]>> callback = null)
        {
            StartCoroutine(DownloadGroupsRoutine(user, type, callback));
        }

        /// <summary>
        /// Download a list of interactable creation data belonging to a given user's license.
        /// </summary>
        /// <param name="user">User to get creation data for</param>
        /// <param name="type">Organization or public creation data</param>
        /// <param name="callback">Callback of parsed interactable creation data array</param>
        public void DownloadCreateData(
            UserInOrganization user, 
            ContentType type = ContentType.ORGANIZATION, 
            Action<DataRequestResult<InteractableCreateData[]>> callback = null) 
        {
            StartCoroutine(DownloadCreateDataRoutine(user, type, callback));
        }
        
        /// <summary>
        /// Load the last cached interactable list, parse it into individual interactable data structs, and cache it in memory.
        /// </summary>
        public void LoadInteractableListFromFileCache(
            UserInOrganization user, 
            ContentType type = ContentType.ORGANIZATION, 
            Action<DataRequestResult<InteractableData[]>> callback = null)
        {
            CacheSystem cacheSystem = EchoApp.GetSharedSystem<CacheSystem>(false);
            if (!cacheSystem.FileExists(user, CACHE_FILE_NAME)) {
                Debug.Log("[InteractableSystem] No interactable list in cache");
                callback?.Invoke(DataRequestResult<InteractableData[]>.CreateError("No interactable list in cache"));
                return;
            }
            string cachePath = cacheSystem.GetCachePathForUser(user, CACHE_FILE_NAME);
            string data = cacheSystem.ReadTextFromCache(cachePath);
            if (string.IsNullOrEmpty(data)) {
                Debug.LogError($"[InteractableSystem] Failed to read interactable list from cache.");
                callback?.Invoke(DataRequestResult<InteractableData[]>.CreateError("Failed to read interactable list from cache"));
                return;
            }

            Debug.Log("[InteractableSystem] Successfully read cached interactable list");
            _cachedInteractablesJson = data;
            LoadInteractableListFromJson(type, _cachedInteractablesJson, callback);
        }
        
        public async Task LoadInteractableListFromFileCacheAsync( 
            UserInOrganization user, 
            ContentType type = ContentType.ORGANIZATION, 
            Action<DataRequestResult<InteractableData[]>> callback = null)
        {
            CacheSystem cacheSystem = EchoApp.GetSharedSystem<CacheSystem>(false);
            if (!cacheSystem.FileExists(user, CACHE_FILE_NAME)) {
                Debug.Log("[InteractableSystem] No interactable list in cache");
                callback?.Invoke(DataRequestResult<InteractableData[]>.CreateError("No interactable list in cache"));
                return;
            }
            string cachePath = cacheSystem.GetCachePathForUser(user, CACHE_FILE_NAME);
            string data = await cacheSystem.ReadTextFromCacheAsync(cachePath);
            if (string.IsNullOrEmpty(data)) {
                Debug.LogError($"[InteractableSystem] Failed to read interactable list from cache.");
                callback?.Invoke(DataRequestResult<InteractableData[]>.CreateError("Failed to read interactable list from cache"));
                return;
            }

            Debug.Log("[InteractableSystem] Successfully read cached interactable list");
            _cachedInteractablesJson = data;
            LoadInteractableListFromJson(type, _cachedInteractablesJson, callback);
        }
        
        
        /// <summary>
        /// Download interactable data belonging to a given user's license.
        /// </summary>
        public IEnumerator DownloadRoutine(
            UserInOrganization user, 
            ContentType type = ContentType.ORGANIZATION, 
            Action<DataRequestResult<InteractableData[]>> callback = null) 
        {
            using var request = GetInteractableDataRequestForContentType(user, type);
            yield return request.SendWebRequest();

            if (request.result != UnityWebRequest.Result.Success) {
                Debug.LogError($"[InteractableSystem] Failed retrieving interactable list: {request.error}");
                callback?.Invoke(DataRequestResult<InteractableData[]>.CreateError(request.error));
            } else {
                Debug.Log("[InteractableSystem] Successfully downloaded interactable list");
                _downloadedInteractableJson = EncryptionUtility.DecryptString(request.downloadHandler.text);
                if (type == ContentType.ORGANIZATION)
                    EchoApp.GetSharedSystem<CacheSystem>().StoreTextToCache(user, _downloadedInteractableJson, CACHE_FILE_NAME);
                LoadInteractableListFromJson(type, _downloadedInteractableJson, callback);
            }
        }
        
        /// <summary>
        /// Download interactable groups belonging to a given user's license.
        /// </summary>
        public IEnumerator DownloadGroupsRoutine(
            UserInOrganization user, 
            ContentType type = ContentType.ORGANIZATION, 
            Action<DataRequestResult<InteractableGroup[]>> callback = null) 
        {
            using var request = GetInteractableGroupsRequestForContentType(user, type);
            yield return request.SendWebRequest();

            if (request.result != UnityWebRequest.Result.Success) {
                Debug.LogError($"[InteractableSystem] Failed retrieving interactable group list: {request.error}");
                callback?.Invoke(DataRequestResult<InteractableGroup[]>.CreateError(request.error));
            } else {
                Debug.Log("[InteractableSystem] Successfully downloaded interactable group list");
                string json = EncryptionUtility.DecryptString(request.downloadHandler.text);
                LoadInteractableGroupListFromJson(json, type, callback);
            }
        }

        /// <summary>
        /// Download interactable creation data belonging to a given user's license.
        /// </summary>
        public IEnumerator DownloadCreateDataRoutine(
            UserInOrganization user, 
            ContentType type = ContentType.ORGANIZATION, 
            Action<DataRequestResult<InteractableCreateData[]>> callback = null) 
        {
            using var request = GetInteractableCreateDataRequestForContentType(user, type);
            yield return request.SendWebRequest();

            if (request.result != UnityWebRequest.Result.Success) {
                Debug.LogError($"[InteractableSystem] Failed retrieving interactable creation data: {request.error}");
                callback?.Invoke(DataRequestResult<InteractableCreateData[]>.CreateError(request.error));
            } else {
                Debug.Log("[InteractableSystem] Successfully downloaded interactable creation data");
                string json = EncryptionUtility.DecryptString(request.downloadHandler.text);
                LoadInteractableCreationDataFromJson(json, type, callback);
            }
        }

        public override void ClearRuntimeCache() {
            _loadedInteractables.Clear();
            _loadedCreationData.Clear();
            _loadedInteractableGroups.Clear();
        }

        #endregion

        private readonly Dictionary<ContentType, InteractableData[]> _loadedInteractables = new Dictionary<ContentType, InteractableData[]>();
        private readonly Dictionary<ContentType, InteractableGroup[]> _loadedInteractableGroups = new Dictionary<ContentType, InteractableGroup[]>();
        private readonly Dictionary<ContentType, InteractableCreateData[]> _loadedCreationData = new Dictionary<ContentType, InteractableCreateData[]>();

        #region Private Methods

        /// <summary>
        /// Load a list of interactables for a given content type.
        /// </summary>
        private void LoadInteractableListFromJson(ContentType type, string interactableListJson, Action<DataRequestResult<InteractableData[]>> callback = null) {
            var data = ScenarioJsonUtility.GetInteractableListFromJson(interactableListJson);
            _loadedInteractables[type] = data;
            callback?.Invoke(DataRequestResult<InteractableData[]>.CreateSuccess(data));
        }

        /// <summary>
        /// Load a list of interactable groups for a given content type.
        /// </summary>
        private void LoadInteractableGroupListFromJson(
            string interactableGroupListJson, 
            ContentType type,
            Action<DataRequestResult<InteractableGroup[]>> callback = null)
        {
            var data = ScenarioJsonUtility.GetInteractableGroupsFromJson(interactableGroupListJson);
            _loadedInteractableGroups[type] = data;
            callback?.Invoke(DataRequestResult<InteractableGroup[]>.CreateSuccess(data));
        }

        /// <summary>
        /// Load a list of interactable creation data for a given content type.
        /// </summary>
        private void LoadInteractableCreationDataFromJson(
            string interactableCreationDataJson,
            ContentType type,
            Action<DataRequestResult<InteractableCreateData[]>> callback = null)
        {
            var data = ScenarioJsonUtility.GetInteractableCreateDataFromJson(interactableCreationDataJson);
            _loadedCreationData[type] = data;
            callback?.Invoke(DataRequestResult<InteractableCreateData[]>.CreateSuccess(data));
        }

        /// <summary>
        /// Construct an HTTP request for interactable data for a given user organization and content type.
        /// </summary>
        /// <param name="user">User to get interactables for</param>
        /// <param name="type">Content type of interactables</param>
        /// <exception cref="ArgumentOutOfRangeException"></exception>
        private UnityWebRequest GetInteractableDataRequestForContentType(UserInOrganization user, ContentType type) {
            if (type == ContentType.ORGANIZATION) {
                return AzureFunctionsRequest.Get(user, "GetInteractableList");
            }
            var postVariables = new Dictionary<string, object> { { "license_type", user.licensetype } };
            if (type == ContentType.PUBLIC_AI) {
                postVariables.Add("content_type", "AI".ToLower());
            }
            else {
                throw new ArgumentOutOfRangeException(nameof(type), type, null);
            }
            return AzureFunctionsRequest.Get(user, postVariables, "GetPublicInteractableData");
        }

        /// <summary>
        /// Construct an HTTP request for interactable creation data for a given user organization and content type.
        /// </summary>
        /// <param name="user">User to get creation data for</param>
        /// <param name="type">Content type of creation data</param>
        /// <exception cref="ArgumentOutOfRangeException"></exception>
        private UnityWebRequest GetInteractableCreateDataRequestForContentType(UserInOrganization user, ContentType type) {
            if (type == ContentType.ORGANIZATION) {
                return AzureFunctionsRequest.Get(user, "GetInteractableCreateDataList");
            }
            var postVariables = new Dictionary<string, object> { { "license_type", user.licensetype } };
            if (type == ContentType.PUBLIC_AI) {
                postVariables.Add("content_type", "AI".ToLower());
            }
            else {
                throw new ArgumentOutOfRangeException(nameof(type), type, null);
            }
            return AzureFunctionsRequest.Get(user, postVariables, "GetPublicInteractableCreateData");
        }
        
        /// <summary>
        /// Construct an HTTP request for interactable group data for a given user organization and content type.
        /// </summary>
        /// <param name="user">User to get interactable groups for</param>
        /// <param name="type">Content type of groups</param>
        /// <exception cref="ArgumentOutOfRangeException"></exception>
        private UnityWebRequest GetInteractableGroupsRequestForContentType(UserInOrganization user, ContentType type) {
            if (type == ContentType.ORGANIZATION) {
                return AzureFunctionsRequest.Get(user, "GetInteractableGroupList");
            }
            var postVariables = new Dictionary<string, object> { { "license_type", user.licensetype } };
            if (type == ContentType.PUBLIC_AI) {
                postVariables.Add("content_type", "AI".ToLower());
            }
            else {
                throw new ArgumentOutOfRangeException(nameof(type), type, null);
            }
            return AzureFunctionsRequest.Get(user, postVariables, "GetPublicInteractableGroupData");
        }

        #endregion
    }
}
