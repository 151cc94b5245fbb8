using System;

namespace Auth0.Api.Credentials
{
    /// <summary>
    /// The tokens of a signed-in session as the credentials manager keeps them.
    /// </summary>
    public class StoredCredentials
    {
        public string IdToken;
        public string AccessToken;
        public string RefreshToken;
        public DateTimeOffset ExpiresAt;
    }
}
