/*
 * Signs a user in to the platform backend after an Auth0 login and keeps the resulting user and
 * account data for the rest of the app. StoreDetails reads the organization, license, language and
 * role claims from the Auth0 profile and checks the roles against the running app type. It then
 * fills currentUser and starts a coroutine that posts an encrypted request for organization
 * details and copies the decrypted reply onto currentUser. Outcomes are reported through a string
 * callback and the OnAuthFail event. DownloadAccountDetails fetches encrypted account details by
 * email into AccountDetails, and Logout clears both.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Auth0.AuthenticationApi.Models;
using Echo.Networking;
using Echo.Shared.Api;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using OpenUtility.Data;
using UnityEngine;
using UnityEngine.Networking;
using Debug = UnityEngine.Debug;
using Formatting = Newtonsoft.Json.Formatting;

using System.Linq;  
using System.Text; 

namespace Echo
{
  /// <summary>
  ///   Login state can be detected by subscribing to the OnAuthFail and OnAuthSuccess events.
  ///   Logging out can be done by calling Logout(...).
  /// </summary>
  public class AuthenticationSystem : EchoSystem
  {
    /// <summary>
    /// Starts as an empty instance, so HasAuthenticatedUser is false until a name is set. Logout
    /// sets it to null, and TrySetCurrentUserDataFromUserInfo creates a new one when it finds null.
    /// </summary>
    public UserInOrganization currentUser = new UserInOrganization();

    /// <summary>
    /// True only when a user object exists and has a non-empty name, which
    /// TrySetCurrentUserDataFromUserInfo copies from the profile's full name.
    /// </summary>
    public bool HasAuthenticatedUser => currentUser != null && !string.IsNullOrEmpty(currentUser.name);

    public UserInOrganization[] usersInOrganization;

    public CustomerAccountDetails AccountDetails { get; private set; }

    [Header("Debug Options")]
    [SerializeField]
    public bool _useDevelopmentApi = true;

    private const string USER_CACHE_FILE_NAME = "users.cache";
    public const string LATEST_LOGGED_IN_ORGANISATION_KEY = "latestLoggedInOrganisation";
    public const string SAVED_USERNAME_KEY = "username";

    public event Action<string> OnAuthSuccess;
    public event Action LoggedOut;
    public event Action<string> OnAuthFail;

    [Header("Project References")]
    [SerializeField]
    private ScriptableGameObject _activityManager;

    private ConnectionSystem _connectionSystem;

    /// <summary>
    /// Used as the UnityWebRequest timeout for the organization details request. If that request
    /// times out, OnAuthFail is raised with a retry message and the callback is skipped.
    /// </summary>
    private const int LoginTimeoutSeconds = 10;

    private void Awake()
    {
      _connectionSystem = EchoApp.GetSharedSystem<ConnectionSystem>();
    }


    
      
    /// <summary>
    /// Shape of one element of the decrypted JSON array returned by GetOrganizationDetails.
    /// GetOrganizationDetailsRoutine copies every field except id, identity_color and
    /// api_subscription_key onto currentUser.
    /// </summary>
    [Serializable]
    public class OrganizationDetailsApiResult
    {
      [JsonProperty("id")]
      public int id;
      [JsonProperty("organization")]
      public string organization;
      [JsonProperty("storage")]
      public string storage;
      [JsonProperty("identity_color")]
      public string identity_color;
      /// <summary>
      /// Arrives as a JSON string rather than an object, and is deserialized on its own into
      /// OrganizationContent.
      /// </summary>
      [JsonProperty("organization_content")] 
      public string organization_content;
      [JsonProperty("database_name")]
      public string database_name;
      [JsonProperty("database_user")]
      public string database_user;
      [JsonProperty("database_password")]
      public string database_password;
      [JsonProperty("api_url")]
      public string api_url;
      [JsonProperty("streaming_api_url")]
      public string streaming_api_url;
      [JsonProperty("api_subscription_key")]
      public string api_subscription_key;
      [JsonProperty("blob_storage_url")]
      public string blob_storage_url;
      [JsonProperty("blob_storage_sas_token")]
      public string blob_storage_sas_token;
      [JsonProperty("max_daily_ai_interactions")]
      public int max_daily_ai_interactions;
    }

    public void DownloadAccountDetails(UserInOrganization user, Action<DataRequestResult<CustomerAccountDetails>> callback)
    {
      StartCoroutine(DownloadAccountDetailsRoutine(user, callback));
    }

    /// <summary>
    /// Sends the user's email as compact JSON to GetAccountDetails, decrypts the reply and stores
    /// it in AccountDetails before passing it to the callback. A transport failure reports an error
    /// result and leaves AccountDetails unchanged. Only JsonException is caught, so any other
    /// exception from decryption or parsing leaves the coroutine without invoking the callback.
    /// </summary>
    private IEnumerator DownloadAccountDetailsRoutine(UserInOrganization user, Action<DataRequestResult<CustomerAccountDetails>> callback)
    {
      var jsonData = new JObject();
      jsonData["email"] = user.email;
      var postData = jsonData.ToString(Formatting.None);
      
      string url = GetApiUrl() + "GetAccountDetails";

      // The using declaration disposes the request when the coroutine ends, including on the early
      // yield break.
      using var request = AzureFunctionsRequest.Get(postData, url);
      yield return request.SendWebRequest();

      if (request.result != UnityWebRequest.Result.Success)
      {
        var error = $"Failed to download account details: {request.error}";
        Debug.LogError(error);
        callback?.Invoke(DataRequestResult<CustomerAccountDetails>.CreateError(error));
        yield break;
      }

      try
      {
        var decrypted = EncryptionUtility.DecryptString(request.downloadHandler.text);
        AccountDetails = JsonConvert.DeserializeObject<CustomerAccountDetails>(decrypted);

        callback?.Invoke(DataRequestResult<CustomerAccountDetails>.CreateSuccess(AccountDetails));
      }
      catch (JsonException ex)
      {
        var error = $"Failed to parse account details response: {ex.Message}";
        Debug.LogError(error);
        callback?.Invoke(DataRequestResult<CustomerAccountDetails>.CreateError(error));
      }
    }

    /// <summary>
    /// Called after an Auth0 login. It either reports a failure and returns, or hands off to
    /// GetOrganizationDetailsRoutine, which later reports through the same callback. Each failure
    /// path here passes a message to the callback, raises OnAuthFail and sets the shared error
    /// text.
    /// </summary>
    public void StoreDetails(UserInfo userInfo, string accessToken, Action<string> callback)
    {
      //Find organization in metadata of user profile
      string id = "";
      string organization = "";
      // These defaults apply only when a claim is missing. If a claim is present with a null
      // value, the result is null instead.
      string licenseType = "prod";
      string language = "en";
      
      // Stays false unless the roles include one that the current app type accepts.
      bool hasCorrectaccecss = false;
      
      if (userInfo?.AdditionalClaims != null)
      {
        //Find organization in metadata of user profile
        if (userInfo.AdditionalClaims.TryGetValue("https://echoplatform.app/organization_id", out var idValue))
          id = idValue?.ToString();
        else
          id = null;

        if (userInfo.AdditionalClaims.TryGetValue("https://echoplatform.app/organization_name", out var organizationValue))
          organization = organizationValue?.ToString();
        else
          organization = null;

        if (userInfo.AdditionalClaims.TryGetValue("https://echoplatform.app/license_type", out var licenseTypeValue))
        {
          licenseType = licenseTypeValue?.ToString();
          // The value default_license is mapped to dev, and every other value passes through
          // unchanged. For example, a claim of default_license sends licensetype dev to
          // GetOrganizationDetails.
          if (licenseType == "default_license")
            licenseType = "dev";
        }

        if (userInfo.AdditionalClaims.TryGetValue("https://echoplatform.app/language", out var languageValue))
          language = languageValue?.ToString();


        // Find roles in metadata of user profile
        if (userInfo.AdditionalClaims.TryGetValue("https://echoplatform.app/roles", out var rolesValue))
        {
          // If the roles claim exists but is not a JSON array, the role check is skipped and flow
          // continues to storing the user.
          if (rolesValue is JArray rolesArray)
          {
            var roles = rolesArray.ToObject<List<string>>();
            // Role required for each app type, compared case-insensitively: GUIDE needs
            // Instructor, EXPLORE needs Viewer, CREATE needs Editor, and MYECHO accepts any of the
            // three. For example, roles [viewer] pass for EXPLORE and MYECHO but fail for GUIDE.
            // App types not listed here leave access false.
            switch (EchoApp.GetAppType())
            {
              case EchoAppType.GUIDE:
                if (roles.Any(r => string.Equals(r, "Instructor", StringComparison.OrdinalIgnoreCase)))
                {
                  hasCorrectaccecss = true;
                }
                break;
                
              case EchoAppType.EXPLORE:
                if (roles.Any(r => string.Equals(r, "Viewer", StringComparison.OrdinalIgnoreCase)))
                {
                  hasCorrectaccecss = true;
                }
                break;
                
              case EchoAppType.CREATE:
                if (roles.Any(r => string.Equals(r, "Editor", StringComparison.OrdinalIgnoreCase)))
                {
                  hasCorrectaccecss = true;
                }
                break;
              case EchoAppType.MYECHO:
                if (roles.Any(r => string.Equals(r, "Viewer", StringComparison.OrdinalIgnoreCase)))
                {
                  hasCorrectaccecss = true;
                }
                if (roles.Any(r => string.Equals(r, "Editor", StringComparison.OrdinalIgnoreCase)))
                {
                  hasCorrectaccecss = true;
                }
                if (roles.Any(r => string.Equals(r, "Instructor", StringComparison.OrdinalIgnoreCase)))
                {
                  hasCorrectaccecss = true;
                }
                break;
            }
            Debug.Log("Roles: " + string.Join(", ", roles));
            
            
            if (!hasCorrectaccecss)
            {
              // The profile is still stored before the refusal is reported, so currentUser holds
              // this user even though no organization request is made.
              TrySetCurrentUserDataFromUserInfo(userInfo, accessToken, language, licenseType);
              callback(String.Format("This account has no access role for {0}", EchoApp.GetAppType()));
              Platform.SomethingWentWrong.text = String.Format("This account has no access role for {0}", EchoApp.GetAppType());
              OnAuthFail?.Invoke(String.Format("This account has no access role for {0}", EchoApp.GetAppType()));

              return;
            }
            
          }
        }
        else
        {
          // A profile that has claims but no roles claim is rejected before any user data is
          // stored.
          Debug.LogError("No roles claim found in AdditionalClaims: " + userInfo.AdditionalClaims.ToString());
          Debug.LogError("No role data linked to login");
          callback("No role data linked to login");
          OnAuthFail?.Invoke("No role data linked to login");
          Platform.SomethingWentWrong.text = "No role data linked to login";
          return;
        }
      }
      else
      {
        // Reached when the profile carries no additional claims at all.
        id = null;
        organization = null;
        licenseType = "prod";
        Debug.LogError("No organization data linked to login");
        callback("No organization data linked to login");
        OnAuthFail?.Invoke("No organization data linked to login");
        Platform.SomethingWentWrong.text = "No role data linked to login";
        return;
      }

      // Fails only when the Auth0 user id cannot be parsed, and in that case no organization
      // request is sent.
      if (TrySetCurrentUserDataFromUserInfo(userInfo, accessToken, language, licenseType))
      {
        StartCoroutine(GetOrganizationDetailsRoutine(id, organization, licenseType, accessToken, callback));
      }
      else
      {
        callback("Failed to store user en organization details...");
        Platform.SomethingWentWrong.text = "Failed to store user en organization details...";
        OnAuthFail?.Invoke("Failed to store user en organization details...");
      }
    }

    /// <summary>
    /// Copies the profile fields, language, license type and token onto currentUser. The parsed id
    /// part only decides success, while currentUser.id receives the full Auth0 user id.
    /// </summary>
    private bool TrySetCurrentUserDataFromUserInfo(UserInfo userInfo, string accessToken, string language, string licenseType)
    {
      //Split the Auth0 user id to get the unique id and passwordless email address if applicable (Auth0 user Ids look like "email|00000000000" or "auth0|00000000000")
      if (TryParseUserInfo(userInfo.UserId, out string id))
      {
        // Create a User with the latest data including possible new username and password details
        if (currentUser == null)
          currentUser = new UserInOrganization();

        currentUser.api_access_token = accessToken;
        currentUser.email = userInfo.Email;
        currentUser.username = userInfo.Email;
        currentUser.change_password_on_login = false;
        currentUser.name = userInfo.FullName;
        // Every stored user gets usertype admin and uses the email as username, whatever the roles
        // are.
        currentUser.usertype = "admin";
        currentUser.id = userInfo.UserId;
        currentUser.language = language;
        currentUser.licensetype = licenseType;

        return true;
      }

      return false;
    }

    /// <summary>
    /// Unified routine to get all necessary organization details including the encrypted SAS Token.
    /// </summary>
    IEnumerator GetOrganizationDetailsRoutine(string id, string organization, string licenseType, string accessToken, Action<string> callback)
    {
       // Using the assumed API endpoint for detailed organization info
      string url = GetApiUrl() + "GetOrganizationDetails";
      // Posting an empty form only creates the request. The upload handler assigned below replaces
      // the body with the encrypted JSON.
      using var request = UnityWebRequest.Post(url, new WWWForm());

      //Turn data into Json Object
      var jsonData = new JObject();
      jsonData["id"] = id;
      jsonData["name"] = organization;
      jsonData["licensetype"] = licenseType;
      // The body is the encrypted form of compact JSON holding id, name and licensetype, sent as
      // UTF-8 bytes. The token goes separately in the Auth0-Token header.
      string encryptedString = EncryptionUtility.EncryptString(jsonData.ToString(Formatting.None));
      UTF8Encoding encoding = new UTF8Encoding();
      byte[] bytes = encoding.GetBytes(encryptedString);
      
      request.uploadHandler = new UploadHandlerRaw(bytes);
      request.SetRequestHeader("Auth0-Token", accessToken);
      request.SetRequestHeader("Content-Type", "application/json");
      request.timeout = LoginTimeoutSeconds;

      yield return request.SendWebRequest();

      if (request.result == UnityWebRequest.Result.Success)
      {
        var fetchedData = request.downloadHandler.text;
        // Replies are encrypted as well. After decryption, a non-JSON string is treated as a
        // server message and passed to the callback unchanged.
        fetchedData = EncryptionUtility.DecryptString(fetchedData);
        
        if (!StringUtility.IsJsonString(fetchedData))
        {
          var response = fetchedData;
          callback?.Invoke(response);
          yield break;
        }
        
        try
        {
          var results = JsonConvert.DeserializeObject<List<OrganizationDetailsApiResult>>(fetchedData);

          if (results != null && results.Count > 0)
          {
            // Only the first element is used when the list holds several.
            OrganizationDetailsApiResult apiResult = results[0];

            currentUser.organization = apiResult.organization;
            currentUser.storage = apiResult.storage;
            currentUser.database_name = apiResult.database_name;
            currentUser.database_user = apiResult.database_user; 
            currentUser.database_password = apiResult.database_password;
            currentUser.api_url = apiResult.api_url;
            currentUser.streaming_api_url = apiResult.streaming_api_url;
            currentUser.api_access_token = accessToken;
            
            if (!string.IsNullOrEmpty(apiResult.organization_content))
            {
              try
              {
                currentUser.organization_content = JsonConvert.DeserializeObject<OrganizationContent>(apiResult.organization_content);
              }
              catch (JsonException ex)
              {
                 Debug.LogError($"[AuthenticationSystem] Failed to deserialize nested organization_content: {ex.Message}. Raw content: {apiResult.organization_content}");
                 // A malformed organization_content, like an empty one, falls back to
                 // OrganizationContent.Default instead of failing the login.
                 currentUser.organization_content = OrganizationContent.Default;
              }
            }
            else
            {
              Debug.LogWarning("[AuthenticationSystem] organization_content was empty or null in API response. Using default content.");
              currentUser.organization_content = OrganizationContent.Default;
            }
            // Must run after organization is assigned, because it compares that value with the
            // last stored organization and may clear the runtime cache.
            DetermineCacheValidity();
            currentUser.blob_storage_url = apiResult.blob_storage_url;
            currentUser.blob_storage_sas_token = apiResult.blob_storage_sas_token;
            currentUser.max_daily_ai_interactions = apiResult.max_daily_ai_interactions;
            
            // Only the exact string Success signals success to the caller; every other callback
            // value is an error message.
            callback.Invoke("Success");
          }
          else
          {
            callback.Invoke("[AuthenticationSystem] API returned an empty list or null result for GetOrganizationDetails.");
          }
        }
        catch (JsonException ex)
        {
          callback.Invoke($"[AuthenticationSystem] Failed to parse primary API response JSON: {ex.Message}. Raw response: {fetchedData}");
        }
      } 
      else
      {
        var response = "Error:";

        // A timeout raises OnAuthFail and returns without calling the callback. Any other failure
        // raises OnAuthFail and also passes the error-code-101 message to the callback.
        if (request.error == "Request timeout")
        {
          OnAuthFail?.Invoke("Logging in took too long. Please try again.");
          yield break;
        }
        else
        {
          Debug.Log("[AuthenticationSystem] Request failed: " + request.error);
          response = $"Fout bij verbinden Probeer opnieuw.\nError code {"101"}";
          OnAuthFail?.Invoke($"Fout bij verbinden Probeer opnieuw.\nError code {"101"}");
        }

        
        callback.Invoke(response);
      }
    }
    
    /// <summary>
    /// Afterwards HasAuthenticatedUser is false. LoginSuccess reads currentUser.username, so it
    /// needs StoreDetails to store a user again first.
    /// </summary>
    public void Logout()
    {
      // Clear local user and invoke LoggedOut event
      Debug.Log("Logging out...");
      currentUser = null;
      AccountDetails = default(CustomerAccountDetails);
      LoggedOut?.Invoke(); 
    }

    /// <summary>
    /// Not invoked inside this class. It raises OnAuthSuccess with the stored username, which
    /// StoreDetails sets to the email address.
    /// </summary>
    public void LoginSuccess()
    {
      OnAuthSuccess?.Invoke(currentUser.username);
    }

    /// <summary>
    /// Scopes the runtime cache to one organization: when PlayerPrefUtility.TryUpdateValue reports
    /// that the saved latest organization changed, EchoApp.ClearRuntimeCache runs. Without an
    /// organization, nothing is saved or cleared.
    /// </summary>
    private void DetermineCacheValidity()
    {
      if (currentUser == null || string.IsNullOrEmpty(currentUser.organization))
      {
        Debug.LogWarning("[Authentication] No current user or organization set. Cannot determine cache validity.");
        return;
      }

      if (PlayerPrefUtility.TryUpdateValue(LATEST_LOGGED_IN_ORGANISATION_KEY, currentUser.organization, out var previousValue))
      {
        Debug.Log($"[Authentication] Organisation changed from {previousValue} to {currentUser.organization}. Clearing cache.");
        EchoApp.ClearRuntimeCache();
      }
    }
    
    /// <summary>
    /// Splits a user id to get the connection name
    /// </summary>
    /// <param name="userId">The unique id of the user</param>
    /// <param name="ConnectionNameStripped">The middle part of the user id, if it has one</param>
    /// <returns>True if the user id could be parsed</returns>
    private bool TryParseUserInfo(string userId, out string ConnectionNameStripped)
    {
      ConnectionNameStripped = "";

      if (string.IsNullOrEmpty(userId))
      {
        Debug.LogError("Geen uniek ID-deel gevonden om te hashen.");
        return false;
      }

      if (string.IsNullOrWhiteSpace(userId))
      {
        Debug.LogError("Auth0 User ID is leeg of null.");

        return false;
      }

      // For example, auth0|123 splits into two parts and returns true with an empty result, and
      // a|b|c returns b. A bare GUID without a pipe is accepted with an empty result, and any
      // other single-part id fails.
      var userIdParts = userId.Split('|');

      if (userIdParts.Length < 2) // A valid Auth0 ID has at least two parts
      {
        // Try to handle case where Auth0 ID is just the unique ID without provider (unlikely but safe)
        if (Guid.TryParse(userId, out _)) // Check if it's just a GUID
        {
          ConnectionNameStripped = string.Empty;
        }
        else
        {
          Debug.LogError("Ongeldig Auth0 User ID formaat (minder dan 2 delen): " + userId);
          return false;
        }
      }
      else
      {
        if (userIdParts.Length >= 3)
        {
          ConnectionNameStripped = userIdParts[1]; // Take the part after USER Id
        }
        else
        {
          // Handle cases like "oauth2|..." or other providers that might not have a third segment
          ConnectionNameStripped = string.Empty;
          
          return true;
        }
      }
      return true;
    }

    /// <summary>
    /// Returns the subscription key and the base URL for the environment chosen by
    /// _useDevelopmentApi. The URL is the same one GetApiUrl returns.
    /// </summary>
    public void GetApiCredentials(out string subscriptionKey, out string url)
    {
      if (_useDevelopmentApi)
      {
        subscriptionKey = "<DEV_SUBSCRIPTION_KEY>";
        url = "https://platform-integration-dev.example/platformfunctionsdev/";
      }
      else
      {
        subscriptionKey = "<SUBSCRIPTION_KEY>";
        url = "https://platform-integration.example/platformfunctions/";
      }
    }


    /// <summary>
    /// Each base URL ends in a slash, so endpoint names such as GetAccountDetails are appended
    /// directly.
    /// </summary>
    private string GetApiUrl()
    {
      if (_useDevelopmentApi)
      {
        return "https://platform-integration-dev.example/platformfunctionsdev/";
      }
      else
      {
        return "https://platform-integration.example/platformfunctions/";
      }
    }
  }
}
