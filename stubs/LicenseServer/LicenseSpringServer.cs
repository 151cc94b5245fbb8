// Stand-in for the LicenseSpring licence API (api.licensespring.com/api/v4): it knows no licence, so every check, activation and deactivation is refused as LicenseSpring refuses an unknown licence.
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace EchoBackend.LicenseServer
{
    /// <summary>
    /// No licence key or licence user exists here and none can be made: check_license, activate_license and
    /// deactivate_license answer HTTP 400 with LicenseSpring's JSON error body; a request without its signed
    /// Date and Authorization headers gets 401. The platform's CheckLicense/ActivateLicense relay to
    /// <see cref="RefuseUserLicense"/>.
    /// </summary>
    internal static class LicenseSpringServer
    {
        private const string ApiPrefix = "api/v4/";

        public static BackendResponse Handle(BackendRequest request)
        {
            if (!request.Path.StartsWith(ApiPrefix, StringComparison.Ordinal))
            {
                return Error(404, "not_found", "Not found.");
            }

            string action = request.Path.Substring(ApiPrefix.Length).TrimEnd('/');
            bool known = (action == "check_license" && request.Method == "GET")
                || ((action == "activate_license" || action == "deactivate_license") && request.Method == "POST");
            if (!known)
            {
                return Error(404, "not_found", "Not found.");
            }

            string authorization = request.Header("Authorization");
            if (string.IsNullOrEmpty(request.Header("Date")) || string.IsNullOrEmpty(authorization)
                || !authorization.Contains("signature") || !authorization.Contains("apikey"))
            {
                return Error(401, "authorization_missing", "Authorization or Date header is missing or malformed.");
            }

            JObject parameters = action == "check_license" ? QueryParameters(request) : BodyParameters(request);
            if (parameters == null)
            {
                return Error(400, "invalid_request", "Request body is not valid JSON.");
            }

            string hardwareId = (string)parameters["hardware_id"];
            string product = (string)parameters["product"];
            string licenseKey = (string)parameters["license_key"];
            string username = (string)parameters["username"];
            if (string.IsNullOrEmpty(hardwareId) || string.IsNullOrEmpty(product)
                || (string.IsNullOrEmpty(licenseKey) && string.IsNullOrEmpty(username)))
            {
                return Error(400, "missing_parameters", "hardware_id, product and license_key or username are required.");
            }

            JObject refusal = string.IsNullOrEmpty(licenseKey)
                ? RefuseUserLicense(username, hardwareId, product)
                : Refusal(400, "license_not_found", "License not found.");
            return BackendResponse.Json((int)refusal["status"], refusal.ToString(Formatting.None));
        }

        /// <summary>LicenseSpring's answer to a user-based licence request: no such licence user exists.</summary>
        public static JObject RefuseUserLicense(string username, string hardwareId, string product)
        {
            if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(hardwareId) || string.IsNullOrEmpty(product))
            {
                return Refusal(400, "missing_parameters", "hardware_id, product and username are required.");
            }

            return Refusal(400, "invalid_credentials", "Username does not exist or the wrong password provided.");
        }

        private static JObject QueryParameters(BackendRequest request)
        {
            return new JObject
            {
                ["hardware_id"] = request.QueryValue("hardware_id"),
                ["product"] = request.QueryValue("product"),
                ["license_key"] = request.QueryValue("license_key"),
                ["username"] = request.QueryValue("username")
            };
        }

        private static JObject BodyParameters(BackendRequest request)
        {
            try
            {
                return string.IsNullOrWhiteSpace(request.BodyText) ? new JObject() : BackendStore.ParseObject(request.BodyText);
            }
            catch (JsonException)
            {
                return null;
            }
        }

        private static JObject Refusal(int status, string code, string message)
        {
            return new JObject { ["status"] = status, ["code"] = code, ["message"] = message };
        }

        private static BackendResponse Error(int status, string code, string message)
        {
            return BackendResponse.Json(status, Refusal(status, code, message).ToString(Formatting.None));
        }
    }
}
