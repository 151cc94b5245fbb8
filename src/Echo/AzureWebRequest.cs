/*
 * Builds UnityWebRequest objects for a user's blob storage. Reads are direct GETs on the storage
 * URL plus SAS token, while uploads, deletions and listings are encrypted POSTs to the user's
 * api_url. The POST builders assemble a JObject, merge any extra key/value options, and share
 * CreateRequest for encryption and the Auth0-Token header. Requests are returned unsent, so
 * sending and disposing them is up to the caller.
 */
using Echo.Networking;
using Echo.Shared.Api;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;

namespace Echo
{
  public static class AzureWebRequest
  {
    /// <summary>
    /// Filled with the storage base URL, the storage name, the file name and the SAS token, in that
    /// order. The token follows the file name directly: base u, storage s, file f.png and token ?x
    /// give u/s/f.png?x.
    /// </summary>
    public const string UrlFormat = "{0}/{1}/{2}{3}";

    public static string GetFileNameFromAzureUrl(UserInOrganization user, string url)
    {
      // Assumes the URL ends with the user's SAS token and removes that many characters before
      // taking the last path segment. The URL must be at least as long as the token, or Substring
      // throws.
      var urlWithoutSas = url.Substring(0, url.Length - user.blob_storage_sas_token.Length);
      var result = Path.GetFileName(urlWithoutSas);
      return result;
    }
        
    public static string GetFileNameFromAzureUrl(RemoteStorageInfo storageInfo, string url)
    {
      var urlWithoutSas = url.Substring(0, url.Length - storageInfo.sasToken.Length);
      var result = Path.GetFileName(urlWithoutSas);
      return result;
    }

    public static UnityWebRequest GetBlobFile(UserInOrganization user, string fileName)
    {
      string urlWithSasToken = string.Format(UrlFormat, user.blob_storage_url, user.storage, fileName, user.blob_storage_sas_token);
      var request = UnityWebRequest.Get(urlWithSasToken);
      return request;
    }

    public static UnityWebRequest DeleteBlobFile(UserInOrganization user, string fileName, params (string key, object value)[] options)
    {
      // Turn data into Json Object
      var jsonData = new JObject {
        ["organization_name"] = user.organization,
        ["file_name"] = fileName,
        ["environment"] = user.licensetype
      };

      // Options are added after the base fields, so an option with the same key overwrites
      // organization_name, file_name or environment.
      foreach (var (key, value) in options)
      {
        jsonData[key] = new JValue(value);
      }

      var requestUrl = user.api_url + "DeleteFile";
      var apiAccessToken = user.api_access_token;
      var request = AzureWebRequest.CreateRequest(jsonData, requestUrl, apiAccessToken);

      return request;
    }

    /// <summary>
    /// The file travels Base64-encoded inside the JSON, so the body carries about four thirds of
    /// the file's byte count before encryption.
    /// </summary>
    public static UnityWebRequest PostBlobFile(UserInOrganization user, string fileName, byte[] fileBytes, params (string key, object value)[] options)
    {
      // Turn data into Json Object
      var jsonData = new JObject {
        ["organization_name"] = user.organization,
        ["file_name"] = fileName,
        ["file_bytes"] = Convert.ToBase64String(fileBytes),
        ["environment"] = user.licensetype
      };

      foreach (var (key, value) in options)
      {
        jsonData[key] = new JValue(value);
      }

      var requestUrl = user.api_url + "UploadFile";
      var apiAccessToken = user.api_access_token;
      var request = AzureWebRequest.CreateRequest(jsonData, requestUrl, apiAccessToken);

      return request;
    }

    public static UnityWebRequest GetPublicBlobFilePaths(UserInOrganization user, PublicContentType type, 
      string folderName)
    {
      // Turn data into Json Object
      var jsonData = new JObject();
      jsonData["license_type"] = user.licensetype;
      // The content type is sent as the lower-cased enum name.
      jsonData["content_type"] = type.ToString().ToLower();
      jsonData["folder_name"] = folderName;
            
      var requestUrl = user.api_url + "GetPublicFileList";
      var apiAccessToken = user.api_access_token;
      var request = AzureWebRequest.CreateRequest(jsonData, requestUrl, apiAccessToken);
      return request;
    }
        
    public static UnityWebRequest GetBlobFilePaths(UserInOrganization user, string folderName)
    {
      // Turn data into Json Object
      var jsonData = new JObject
      {
        ["organization_name"] = user.organization,
        ["folder_name"] = folderName,
        ["environment"] = user.licensetype
      };

      // For public storage, the storage name is added and the folder is nested under
      // individual/ai/ or team/ai/ depending on the account kind. An account that is neither keeps
      // the folder name as given.
      if (user.UsesPublicStorage())
      {
        jsonData["storage_name"] = user.storage;

        
        if (user.IsIndividualAccount())
        {
          jsonData["folder_name"] = "individual/ai/" + folderName;
                    
        } else if(user.IsTeamAccount())
        {
          jsonData["folder_name"] = "team/ai/" + folderName;
        }
      }

      var requestUrl = user.api_url + "GetFileList";
      var apiAccessToken = user.api_access_token;
      var request = AzureWebRequest.CreateRequest(jsonData, requestUrl, apiAccessToken);
      return request;
    }

    private static UnityWebRequest CreateRequest(JObject data, string url, string apiAccessToken)
    {
      // The empty form only creates a POST, and the raw upload handler below replaces its body.
      // Unlike GetOrganizationDetailsRoutine, this sets no Content-Type header and no timeout.
      var request = UnityWebRequest.Post(url, new WWWForm());

      //Turn data into Json Object
      string encryptedString = EncryptionUtility.EncryptString(data.ToString(Formatting.None));
      UTF8Encoding encoding = new UTF8Encoding();
      byte[] bytes = encoding.GetBytes(encryptedString);

      // Send Json Object
      request.uploadHandler = new UploadHandlerRaw(bytes);
      request.SetRequestHeader("Auth0-Token", apiAccessToken);

      return request;
    }
  }
}
