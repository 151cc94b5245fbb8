using System;
using Auth0.AuthenticationApi.Models;

namespace Echo.Auth
{
    /// <summary>
    /// The credentials and user info of the signed-in user while the app runs.
    /// </summary>
    public class AuthCredentials
    {
        private string _idToken;
        private string _accessToken;
        private string _refreshToken;
        private DateTimeOffset _expiresAt;
        private UserInfo _userInfo;

        public bool IsAccessTokenValid()
        {
            return !string.IsNullOrEmpty(_accessToken) && _expiresAt > DateTimeOffset.UtcNow;
        }

        public void StoreDetails(string idToken, string accessToken, string refreshToken, DateTimeOffset expiresAt, UserInfo userInfo)
        {
            _idToken = idToken;
            _accessToken = accessToken;
            _refreshToken = refreshToken;
            _expiresAt = expiresAt;
            _userInfo = userInfo;
        }

        public void Clear()
        {
            _idToken = null;
            _accessToken = null;
            _refreshToken = null;
            _expiresAt = default;
            _userInfo = null;
        }
    }
}
