// Stand-in for Auth0's device authorization flow on the sign-in domain: device codes, the activation page where a user of the data file signs in with the code shown by the device, and the token endpoint the device polls.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace EchoBackend
{
    /// <summary>
    /// <c>POST {domain}/oauth/device/code</c> hands out a device code and a user code; the user approves it with
    /// <c>POST {domain}/activate</c> (user_code, username = e-mail or nickname, password, as the sign-in page sends
    /// them); until then <c>POST {domain}/oauth/token</c> answers authorization_pending, afterwards the user's
    /// access token from the data file (with an unsigned id token and, for offline_access, a refresh token).
    /// </summary>
    internal sealed class DeviceAuthorization
    {
        private const int ExpiresIn = 900;
        private const int Interval = 5;
        private const int TokenLifetime = 86400;
        private const string DeviceCodeGrant = "urn:ietf:params:oauth:grant-type:device_code";

        private sealed class Grant
        {
            public string DeviceCode;
            public string UserCode;
            public string ClientId;
            public string Scope;
            public DateTime Expires;
            public JObject User;
        }

        private readonly BackendStore _store;
        private readonly List<Grant> _grants = new List<Grant>();

        public DeviceAuthorization(BackendStore store)
        {
            _store = store;
        }

        /// <summary>The answer for a path of the sign-in domain, or null when the path is not one of the flow's.</summary>
        public BackendResponse Handle(BackendRequest request)
        {
            switch (request.Path)
            {
                case "oauth/device/code":
                    return Post(request, StartFlow);
                case "oauth/token":
                    return Post(request, Token);
                case "activate":
                    return Post(request, Activate);
                default:
                    return null;
            }
        }

        private static BackendResponse Post(BackendRequest request, Func<BackendRequest, NameValueCollection, BackendResponse> handler)
        {
            return request.Method == "POST"
                ? handler(request, HttpUtility.ParseQueryString(request.BodyText))
                : BackendResponse.Text(405, "Method Not Allowed");
        }

        private BackendResponse StartFlow(BackendRequest request, NameValueCollection form)
        {
            string clientId = form["client_id"];
            if (string.IsNullOrEmpty(clientId))
            {
                return Error(400, "invalid_request", "Missing required parameter: client_id");
            }

            _grants.RemoveAll(grant => grant.Expires < DateTime.UtcNow);
            var newGrant = new Grant
            {
                DeviceCode = RandomText(32, "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789"),
                UserCode = RandomText(4, "BCDFGHJKLMNPQRSTVWXZ") + "-" + RandomText(4, "BCDFGHJKLMNPQRSTVWXZ"),
                ClientId = clientId,
                Scope = form["scope"] ?? string.Empty,
                Expires = DateTime.UtcNow.AddSeconds(ExpiresIn)
            };
            _grants.Add(newGrant);

            string verificationUri = $"https://{request.Host}/activate";
            return Json(200, new JObject
            {
                ["device_code"] = newGrant.DeviceCode,
                ["user_code"] = newGrant.UserCode,
                ["verification_uri"] = verificationUri,
                ["verification_uri_complete"] = $"{verificationUri}?user_code={newGrant.UserCode}",
                ["expires_in"] = ExpiresIn,
                ["interval"] = Interval
            });
        }

        private BackendResponse Activate(BackendRequest request, NameValueCollection form)
        {
            string userCode = (form["user_code"] ?? string.Empty).Trim().ToUpperInvariant();
            Grant grant = _grants.FirstOrDefault(g => g.UserCode == userCode && g.Expires >= DateTime.UtcNow);
            if (grant == null)
            {
                return BackendResponse.Text(404, "Invalid or expired code.");
            }

            string username = form["username"] ?? string.Empty;
            JObject user = _store.UserByEmail(username)
                ?? _store.Users.FirstOrDefault(u => string.Equals((string)u["nickname"], username, StringComparison.OrdinalIgnoreCase));
            if (user == null || (string)user["password"] != form["password"])
            {
                return BackendResponse.Text(401, "Wrong email or password.");
            }

            grant.User = user;
            return BackendResponse.Text(200, "Your device is now connected.");
        }

        private BackendResponse Token(BackendRequest request, NameValueCollection form)
        {
            if (form["grant_type"] != DeviceCodeGrant)
            {
                return Error(400, "unsupported_grant_type", "Unsupported grant type: " + form["grant_type"]);
            }

            Grant grant = _grants.FirstOrDefault(g => g.DeviceCode == form["device_code"] && g.ClientId == form["client_id"]);
            if (grant == null)
            {
                return Error(403, "invalid_grant", "Invalid or expired device code.");
            }

            if (grant.Expires < DateTime.UtcNow)
            {
                _grants.Remove(grant);
                return Error(403, "expired_token", "The device code has expired.");
            }

            if (grant.User == null)
            {
                return Error(403, "authorization_pending", "User has yet to authorize device code.");
            }

            _grants.Remove(grant);
            var tokens = new JObject
            {
                ["access_token"] = grant.User["access_token"],
                ["id_token"] = IdToken(request.Host, grant),
                ["scope"] = grant.Scope,
                ["expires_in"] = TokenLifetime,
                ["token_type"] = "Bearer"
            };
            if (grant.Scope.Split(' ').Contains("offline_access"))
            {
                tokens["refresh_token"] = RandomText(48, "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789");
            }

            return Json(200, tokens);
        }

        /// <summary>An unsigned JWT with the user's profile claims.</summary>
        private static string IdToken(string domain, Grant grant)
        {
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            var claims = new JObject
            {
                ["iss"] = $"https://{domain}/",
                ["aud"] = grant.ClientId,
                ["sub"] = grant.User["user_id"],
                ["name"] = grant.User["name"],
                ["nickname"] = grant.User["nickname"],
                ["email"] = grant.User["email"],
                ["iat"] = now,
                ["exp"] = now + TokenLifetime
            };
            return Base64Url("{\"alg\":\"none\",\"typ\":\"JWT\"}") + "." + Base64Url(claims.ToString(Formatting.None)) + ".";
        }

        private static string Base64Url(string text)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(text)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        private static string RandomText(int length, string alphabet)
        {
            var text = new StringBuilder(length);
            for (int i = 0; i < length; i++)
            {
                text.Append(alphabet[RandomNumberGenerator.GetInt32(alphabet.Length)]);
            }

            return text.ToString();
        }

        private static BackendResponse Error(int status, string error, string description)
        {
            return Json(status, new JObject { ["error"] = error, ["error_description"] = description });
        }

        private static BackendResponse Json(int status, JObject body) => BackendResponse.Json(status, body.ToString(Formatting.None));
    }
}
