using System;
using System.Globalization;
using System.Threading.Tasks;
using Auth0.AuthenticationApi.Models;
using UnityEngine;

namespace Auth0.Api.Credentials
{
    /// <summary>
    /// Keeps the tokens of the last sign-in of one client in the PlayerPrefs, so a session survives a restart
    /// until its access token expires.
    /// </summary>
    public class PlayerPrefsCredentialsManager
    {
        private readonly string _keyPrefix;

        public PlayerPrefsCredentialsManager(AuthApiClient authApiClient, string clientId)
        {
            _keyPrefix = $"auth0_{clientId}_";
        }

        public bool HasValidCredentials()
        {
            string accessToken = PlayerPrefs.GetString(Key("access_token"));
            return !string.IsNullOrEmpty(accessToken) && GetExpiresAt() > DateTimeOffset.UtcNow;
        }

        /// <summary>The stored credentials, or null when there are none or they have expired.</summary>
        public Task<StoredCredentials> GetCredentials()
        {
            if (!HasValidCredentials())
            {
                return Task.FromResult<StoredCredentials>(null);
            }

            return Task.FromResult(new StoredCredentials
            {
                IdToken = PlayerPrefs.GetString(Key("id_token")),
                AccessToken = PlayerPrefs.GetString(Key("access_token")),
                RefreshToken = PlayerPrefs.GetString(Key("refresh_token")),
                ExpiresAt = GetExpiresAt()
            });
        }

        public void SaveCredentials(AccessTokenResponse response, string scope)
        {
            PlayerPrefs.SetString(Key("id_token"), response.IdToken ?? string.Empty);
            PlayerPrefs.SetString(Key("access_token"), response.AccessToken ?? string.Empty);
            PlayerPrefs.SetString(Key("refresh_token"), response.RefreshToken ?? string.Empty);
            PlayerPrefs.SetString(Key("scope"), scope ?? string.Empty);
            PlayerPrefs.SetString(Key("expires_at"), DateTimeOffset.UtcNow.AddSeconds(response.ExpiresIn).ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture));
            PlayerPrefs.Save();
        }

        public void ClearCredentials()
        {
            PlayerPrefs.DeleteKey(Key("id_token"));
            PlayerPrefs.DeleteKey(Key("access_token"));
            PlayerPrefs.DeleteKey(Key("refresh_token"));
            PlayerPrefs.DeleteKey(Key("scope"));
            PlayerPrefs.DeleteKey(Key("expires_at"));
            PlayerPrefs.Save();
        }

        private DateTimeOffset GetExpiresAt()
        {
            string stored = PlayerPrefs.GetString(Key("expires_at"));
            return long.TryParse(stored, NumberStyles.Integer, CultureInfo.InvariantCulture, out long seconds)
                ? DateTimeOffset.FromUnixTimeSeconds(seconds)
                : DateTimeOffset.MinValue;
        }

        private string Key(string name) => _keyPrefix + name;
    }
}
