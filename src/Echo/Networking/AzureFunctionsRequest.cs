using System.Collections.Generic;
using System.Text;
using Echo.Shared.Api;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace Echo.Networking
{
  /// <summary>
  /// Requests to the functions of the Echo platform: an encrypted JSON body posted to the function's url.
  /// The answers are encrypted as well.
  /// </summary>
  public static class AzureFunctionsRequest
  {
    /// <summary>
    /// Requests the organisation's data from a function of the user's api, identified by its database credentials.
    /// </summary>
    public static UnityWebRequest Get(UserInOrganization user, string function)
    {
      var parameters = new Dictionary<string, object>
      {
        ["database_name"] = user.database_name,
        ["database_user"] = user.database_user,
        ["database_password"] = user.database_password,
        ["database_environment"] = user.licensetype
      };

      return Get(user, parameters, function);
    }

    public static UnityWebRequest Get(UserInOrganization user, Dictionary<string, object> parameters, string function)
    {
      return Post(user, JObject.FromObject(parameters), function);
    }

    /// <summary>
    /// Requests data from a function that is reached with a subscription key instead of a user's token.
    /// </summary>
    public static UnityWebRequest Get(string jsonPayload, string url, string subscriptionKey = null)
    {
      var request = CreateRequest(url, jsonPayload);
      if (!string.IsNullOrEmpty(subscriptionKey))
      {
        request.SetRequestHeader("Ocp-Apim-Subscription-Key", subscriptionKey);
      }

      return request;
    }

    public static UnityWebRequest Post(UserInOrganization user, JObject parameters, string function)
    {
      return Post(user.api_url + function, user.api_access_token, parameters.ToString(Formatting.None));
    }

    public static UnityWebRequest Post(string url, string token, string body)
    {
      var request = CreateRequest(url, body);
      request.SetRequestHeader("Auth0-Token", token);
      return request;
    }

    private static UnityWebRequest CreateRequest(string url, string body)
    {
      var request = UnityWebRequest.Post(url, new WWWForm());
      request.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(EncryptionUtility.EncryptString(body)));
      request.SetRequestHeader("Content-Type", "text/plain");
      return request;
    }
  }
}
