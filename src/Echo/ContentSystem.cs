using System;
using System.Collections.Generic;
using System.Linq;
using Echo.Networking;
using Echo.Scenario;
using Echo.Shared;
using Echo.Shared.Api;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Networking;
using OpenUtility;
using OpenUtility.Data.Addressable;
using OpenUtility.DelayedExecution;

namespace Echo
{
    public class ContentSystem : EchoSystem
    {
        public const string ORGANIZATION_LOBBY_CATALOG_KEY = "lobby";
        private const string MODEL_CATALOG_KEY_SUFFIX = "model";
        private const string INTERACTABLES_CATALOG_KEY_SUFFIX = "interactables";

        public const string PUBLIC_STORAGE_NAME = "echo-public-data";
        public const string DEFAULT_INDIVIDUAL_USER_MEDIA_FOLDER = "individual/ai";
        public const string DEFAULT_TEAM_USER_MEDIA_FOLDER = "team/ai";
        
        public readonly Dictionary<PublicContentType, RemoteStorageInfo> publicStorageInfo = new();

        public event Action AddressableContentLoaded;
        
        private void Start()
        {
            AuthenticationSystem authenticationSystem = EchoApp.GetSharedSystem<AuthenticationSystem>(false);
            if (authenticationSystem == null)
                return;
            
            authenticationSystem.LoggedOut += OnLoggedOut;
        }

        /// <summary>
        /// Helper method to check if the organization uses the lobby scene, that is able to be swapped out.
        /// If the organization doesn't use the lobby scene, it uses the base the lobby scene from the labspace package,
        /// which in turn will use the xr_lobby_base_scene.
        /// </summary>
        public static bool CheckIfOrganizationUsesLobby()
        {
            return AddressableContent.IsContentInLoadedCatalog(ORGANIZATION_LOBBY_CATALOG_KEY);
        }
        
        public static string GetFullCatalogModelSceneKey(ScenarioLoadInfo loadInfo)
        {
            return $"{loadInfo.model.modelIdentifier}_{MODEL_CATALOG_KEY_SUFFIX}";
        }
        
        public static string GetFullCatalogInteractableSceneKey(ScenarioLoadInfo loadInfo)
        {
            return $"{loadInfo.model.modelIdentifier}_{INTERACTABLES_CATALOG_KEY_SUFFIX}";
        }

        /// <summary>
        /// Loads content specific to an organization, like AI Information, Mail Accounts etc
        /// Please note that this could be distinguished for teams too, just that we are for now implementing
        /// one AI per user within the organisation.
        /// Not implemented in the base class.
        /// </summary>
        public virtual ContentLoadOperation LoadOrganisationData(UserInOrganization user)
        {
            return null;
        }
        
        /// <summary>
        /// Performs adressable content loading operations on the base organisation content
        /// For e.g. Model, Interations and potentially other datasets 
        /// </summary>
        public virtual ContentLoadOperation LoadAddressableContent(UserInOrganization user)
        {
            var loadOperation = new ContentLoadOperation();
            loadOperation.Finished += OnAddressableContentLoadFinished;

            return loadOperation;
        }

        /// <summary>
        /// Downloads and caches data the given user has access to in the remote database
        /// </summary>
        /// <param name="user"></param>
        public virtual ContentLoadOperation DownloadOrganisationData(UserInOrganization user)
        {
            return null;
        }
        
        public virtual ContentLoadOperation DownloadAddressableContent(UserInOrganization user)
        {
            var loadOperation = new ContentLoadOperation();
            loadOperation.Finished += OnAddressableContentLoadFinished;
            
            return loadOperation;
        }

        public void DownloadPublicStorageInfo(PublicContentType type, UserInOrganization user, Action<UnityWebRequest> callback)
        {
            string contentType = type.ToString().ToLower();
            Dictionary<string, object> requestParams = new()
            {
                { "license_type", user.licensetype },
                { "content_type", contentType }
            };
            UnityWebRequest request = AzureFunctionsRequest.Get(user, requestParams, "GetPublicContentStorageInfo");
            var combinedCallback = ActionUtility.Combine(ParsePublicStorageInfoFromRequest, callback);
            WaitFor.WebRequest(request, combinedCallback);
        }

        private void OnAddressableContentLoadFinished()
        {
            AddressableContentLoaded?.Invoke();
        }
        
        public static string GetDefaultStorageNameForIndividualUser()
        {
            return $"{PUBLIC_STORAGE_NAME}/{DEFAULT_INDIVIDUAL_USER_MEDIA_FOLDER}";
        }
        
        public static string GetDefaultStorageNameForTeamUser()
        {
            return $"{PUBLIC_STORAGE_NAME}/{DEFAULT_TEAM_USER_MEDIA_FOLDER}";
        }

        private void ParsePublicStorageInfoFromRequest(UnityWebRequest request)
        {
            string responseStr = request.downloadHandler.text.DecryptString();
            if (request.result != UnityWebRequest.Result.Success)
            {
                Debug.LogError("Failed to get default AI character settings download info: " + responseStr);
                return;
            }
            JObject response = JObject.Parse(responseStr);
            string fileUrl = response["storageUrl"].ToString();
            string fileBlobName = response["storageName"].ToString();
            string contentTypeString = response["contentType"].ToString();
            string sasToken = response["sasToken"].ToString();
            
            PublicContentType contentType = (PublicContentType)Enum.Parse(typeof(PublicContentType), contentTypeString.ToUpper());
                
            publicStorageInfo[contentType] = new RemoteStorageInfo(fileUrl, fileBlobName, sasToken);
        }
        
        /// <summary>
        /// Clear cache on logout, since the download info is obtained based on the current user's license,
        /// Saved to the context's content system
        /// </summary>
        private void OnLoggedOut()
        {
            publicStorageInfo.Clear();
        }
    }
}
