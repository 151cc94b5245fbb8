// Stand-in for Auth0.AuthenticationApi.Models: the user info (with its additional claims), the device-code request, response and token request, and the token response the code reads.
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Auth0.AuthenticationApi.Models
{
    public class UserInfo
    {
        [JsonProperty("sub")]
        public string UserId { get; set; }

        [JsonProperty("name")]
        public string FullName { get; set; }

        [JsonProperty("nickname")]
        public string NickName { get; set; }

        [JsonProperty("given_name")]
        public string FirstName { get; set; }

        [JsonProperty("family_name")]
        public string LastName { get; set; }

        [JsonProperty("email")]
        public string Email { get; set; }

        [JsonProperty("email_verified")]
        public bool? EmailVerified { get; set; }

        [JsonProperty("picture")]
        public string Picture { get; set; }

        [JsonProperty("profile")]
        public string Profile { get; set; }

        [JsonProperty("locale")]
        public string Locale { get; set; }

        [JsonProperty("phone_number")]
        public string PhoneNumber { get; set; }

        [JsonProperty("updated_at")]
        public DateTime? UpdatedAt { get; set; }

        /// <summary>Every claim without a property of its own, e.g. the https://echoplatform.app/ claims.</summary>
        [JsonExtensionData]
        public IDictionary<string, JToken> AdditionalClaims { get; set; } = new Dictionary<string, JToken>();
    }

    public class DeviceCodeRequest
    {
        public string ClientId { get; set; }

        public string Scope { get; set; }

        public string Audience { get; set; }
    }

    public class DeviceCodeResponse
    {
        [JsonProperty("device_code")]
        public string DeviceCode { get; set; }

        [JsonProperty("user_code")]
        public string UserCode { get; set; }

        [JsonProperty("verification_uri")]
        public string VerificationUri { get; set; }

        [JsonProperty("verification_uri_complete")]
        public string VerificationUriComplete { get; set; }

        [JsonProperty("expires_in")]
        public int ExpiresIn { get; set; }

        [JsonProperty("interval")]
        public int Interval { get; set; }
    }

    public class DeviceCodeTokenRequest
    {
        public string ClientId { get; set; }

        public string DeviceCode { get; set; }
    }

    public class AccessTokenResponse
    {
        [JsonProperty("id_token")]
        public string IdToken { get; set; }

        [JsonProperty("access_token")]
        public string AccessToken { get; set; }

        [JsonProperty("refresh_token")]
        public string RefreshToken { get; set; }

        [JsonProperty("expires_in")]
        public int ExpiresIn { get; set; }
    }
}
