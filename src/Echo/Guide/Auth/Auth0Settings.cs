/*
 * Stores sign-in settings as a Unity asset made from the editor's Create menu. These are tenant
 * domains, client IDs for web, native and Android builds, requested scopes, API audience, and
 * redirect and logout URIs for WebGL and other platforms. Domain, the three client IDs and
 * Audience each have a Dev-prefixed twin. The class only holds values and has no logic to choose
 * between them.
 */
using UnityEngine;

namespace Echo.Guide.Auth
{
    [CreateAssetMenu(
        fileName = "Auth0Settings_Desktop",
        menuName = "ECHO Guide/Auth0 Desktop Settings",
        order = 1
    )]
    public class Auth0Settings: ScriptableObject
    {
        [Header("Auth0 Application Details ")]
        [Tooltip("Your Auth0 Domain (e.g., your-tenant.auth0.com)")]
        public string Domain = "YOUR_AUTH0_DOMAIN";
        public string DevDomain = "YOUR_AUTH0_DOMAIN";

        [Tooltip("Your Auth0 Native Application Client ID")]
        public string ClientIdWeb = "";
        public string ClientIdNative = "";
        public string ClientIdAndroid = "";
        public string DevClientIdWeb = "";
        public string DevClientIdNative = "";
        public string DevClientIdAndroid = "";

        [Header("Auth0 API & Scopes")]
        [Tooltip("Default scopes. 'openid profile email offline_access' is common for user info and refresh tokens.")]
        public string Scope = "openid profile email offline_access";

        [Tooltip("API Audience (Identifier of your API in Auth0) if you are calling a protected API. Leave empty if not used.")]
        public string Audience = "";
        public string DevAudience = "";

        [Tooltip("Redirect URI for WebGL")]
        public string RedirectURIWebGL = "";
        
        [Tooltip("Logout URI for WebGL")]
        public string LogOutReturnToURIWebGL = "";
        
        [Tooltip("Logout URI other platforms")]
        public string LogOutReturnToURI = "";
    }
}
