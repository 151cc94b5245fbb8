/*
 * Checks, activates and deactivates this device's license and exposes what the license grants.
 * License-key calls go to the LicenseSpring v4 API with HMAC-signed headers, while user-based
 * calls go to the signed-in user's organization endpoint, optionally encrypted. Every successful
 * response replaces ActiveLicenseDataFromAPI, and UpdateLicenseParameters then recomputes the
 * License_* fields that later checks and getters read. Key-based results are cached under the
 * device id plus product code, so a later check can run from cache and even offline. Outcomes are
 * reported only through the four events, because all network work runs in Unity coroutines.
 */
using Echo.Shared;
using Echo.Shared.Api;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;
using static Echo.LicenseSystem;

namespace Echo
{
    public class LicenseSystem : EchoSystem
    {
        #region API Models

        /// <summary>
        /// Customer block inside a license response; it is deserialized by JsonUtility, so field
        /// names must match the JSON keys exactly.
        /// </summary>
        [Serializable]
        public class CustomerData
        {
            public string email;
            public string company_name;
            public string reference;
            public string phone;
            public string first_name;
            public string last_name;
            public string customer_account;
        }

        /// <summary>
        /// Product block of a license response; only its fields named in JSON are filled, and any
        /// others stay at their defaults.
        /// </summary>
        [Serializable]
        public class ProductDetailData
        {
            public string product_id;
            public string product_name;
            public string short_code;
            public string authorization_method;
        }

        /// <summary>
        /// Name/value pair from the license's custom fields; GetCustomFieldValue,
        /// HasOfflinePhotonLicense and UpdateLicenseParameters look these up by exact name.
        /// </summary>
        [Serializable]
        public class CustomFieldData
        {
            public string name;
            public string value;
        }

        /// <summary>
        /// One product feature entry of a license response, kept only as data in this class.
        /// </summary>
        [Serializable]
        public class ProductFeatureData
        {
            public string code;
            public string name;
            public string feature_type;
            public string expiry_date;
        }

        /// <summary>
        /// Mirrors a license response and is also the exact shape written to and read from the
        /// cache file, so a field added here is persisted too.
        /// </summary>
        [Serializable]
        public class ActiveLicenseData
        {
            /// <summary>
            /// Not part of the response: each successful online check stamps it with the UTC date
            /// as dd-MM-yyyy before caching, and UpdateLicenseParameters only computes the
            /// validation countdown when it is non-empty.
            /// </summary>
            public string last_online_license_check;

            /// <summary>
            /// Together with license_active, this is what CheckLicenseRoutine tests to decide
            /// whether any license data is loaded: both false means "nothing loaded yet".
            /// </summary>
            public bool license_enabled;
            public bool license_active;
            public string license_type;
            /// <summary>
            /// Used as the fallback key when CheckLicenseRoutine is called without one.
            /// </summary>
            public string license_key;
            public bool is_trial;

            public List<ProductFeatureData> product_features;
            public string id;
            public string order_store_id;
            public string maintenance_period;
            public string validity_period;
            /// <summary>
            /// Read by index and by name in several places; the getters and the offline checks
            /// assume this list is present.
            /// </summary>
            public List<CustomFieldData> custom_fields;
            /// <summary>
            /// Numeric values such as activation counts arrive as strings and are kept as text,
            /// never parsed here.
            /// </summary>
            public string max_activations;
            public bool allow_unlimited_activations;
            public string times_activated;
            public string start_date;
            public CustomerData customer;
            public bool allow_overages;
            public string max_overages;
            public bool prevent_vm;
            public bool is_floating_cloud;
            public int floating_timeout;
            public int transfer_count;
            public ProductDetailData product_details;
            public bool can_borrow;
            public string device_id;
        }

        /// <summary>
        /// JSON body for key-based activate_license and deactivate_license requests.
        /// </summary>
        [Serializable]
        public class LicensekeyToActivateData
        {
            public string license_key;
            public string hardware_id;
            public string product;
        }

        /// <summary>
        /// Body for the organization endpoint's ActivateLicense and CheckLicense calls; it is
        /// serialized and, unless skipEncryption is set, encrypted before sending.
        /// </summary>
        [Serializable]
        public class UserToActivateData
        {
            public string username;
            public string password;
            public string hardware_id;
            public string product;
        }
        #endregion

        /// <summary>
        /// Debug switch: when set, node checks and both activation entry points raise
        /// LicenseCheckSuccess with SKIPPED_CHECK and send no request, and the explore and tier
        /// getters return their skip values.
        /// </summary>
        [Header("Debug Options")]
        [SerializeField] public bool skipLicenseCheck;
        /// <summary>
        /// Bypasses EncryptionUtility only on the user-based calls; key-based requests to the
        /// LicenseSpring API are never encrypted.
        /// </summary>
        [SerializeField] private bool skipEncryption;
        /// <summary>
        /// Forces License_DaysLeftToValidateLicense to "0", so a cached license cannot be accepted
        /// without going online.
        /// </summary>
        [SerializeField] private bool forceLicenseValidation;
        /// <summary>
        /// Forces License_Active to false after every recomputation, whatever the API returned.
        /// </summary>
        [SerializeField] private bool forceLicenseExpired;
        /// <summary>
        /// Makes ActivateLicenseUser fail at once; it is tested before skipLicenseCheck, so it wins
        /// when both are set.
        /// </summary>
        [SerializeField] private bool _forceInvalidLicense;


        /// <summary>
        /// Check if license is currently been activated
        /// </summary>
        public bool IsActivatingLicense => _licenseActivationRoutine != null;

        /// <summary>
        /// HMAC key for signing the Date header of every LicenseSpring request.
        /// </summary>
        [Header("License Variables")]
        [SerializeField] string Shared_Key;
        /// <summary>
        /// Sent as the apikey value in the Authorization header next to the signature.
        /// </summary>
        [SerializeField] string API_Key;
        /// <summary>
        /// Picked for users whose licensetype is "prod"; developmentProductCode is picked for
        /// "dev".
        /// </summary>
        [SerializeField] string liveProductCode;
        [SerializeField] string developmentProductCode;
        /// <summary>
        /// Derived by UpdateLicenseParameters: true only when the API reports the license active
        /// and its end date has not passed, and forceLicenseExpired is off.
        /// </summary>
        [SerializeField] bool License_Active;
        [SerializeField] bool License_Enabled;
        [SerializeField] string License_Type;
        [SerializeField] string License_Key;
        /// <summary>
        /// Kept as text in invariant culture; CheckLicenseRoutine parses it, and a value above zero
        /// lets a cached license pass without an online call.
        /// </summary>
        [SerializeField] string License_DaysLeftToValidateLicense;
        /// <summary>
        /// Always stored as dd-MM-yyyy; both UpdateLicenseParameters and the expiry branch of
        /// CheckLicenseRoutine parse it back with that exact format.
        /// </summary>
        [SerializeField] string License_EndDate;
        /// <summary>
        /// Filled from the "Concurrent Explore" custom field; if that value fails to parse,
        /// TryParse leaves it at 0.
        /// </summary>
        [SerializeField] int License_ConcurrentExploreSessions;
        /// <summary>
        /// Written by the offline checks through an out argument; when no matching custom field
        /// exists it keeps its previous value.
        /// </summary>
        [SerializeField] bool License_HasOfflineLicense;

        /// <summary>
        /// Shared state for the whole class: every check or activation that succeeds replaces it,
        /// and the custom-field getters read from it.
        /// </summary>
        [SerializeField] ActiveLicenseData ActiveLicenseDataFromAPI;

        /// <summary>
        /// Number of days used in the validation countdown; see UpdateLicenseParameters for how it
        /// combines with the days left.
        /// </summary>
        [SerializeField] float LicenseCheckInterval = 30;

        /// <summary>
        /// Prefix for the key-based endpoints only; the user-based calls use the current user's
        /// api_url instead.
        /// </summary>
        const string BaseUrl = "https://api.licensespring.com/api/v4/";
        /// <summary>
        /// Returned by GetConcurrentExplore when license checks are skipped.
        /// </summary>
        const int MaxConcurrentExplores = 6;

        /// <summary>
        /// Raised with API_CHECK when a check passes, or with SKIPPED_CHECK when checks are
        /// disabled.
        /// </summary>
        public event Action<LicenseCheckType> LicenseCheckSuccess;
        public event Action<string> LicenseCheckFail;

        /// <summary>
        /// Raised with the key after activate_license succeeds, before the follow-up license fetch
        /// runs.
        /// </summary>
        public event Action<string> LicenseActivateSuccess;
        public event Action<string> LicenseActivateFail;

        /// <summary>
        /// Non-null while a key activation coroutine runs; ActivateLicenseRoutine clears it on both
        /// its failure and its normal end, which is what IsActivatingLicense reports.
        /// </summary>
        Coroutine _licenseActivationRoutine;

        AuthenticationSystem _authentication;
        ConnectionSystem _connection;
        CacheSystem _cache;
        /// <summary>
        /// Resolves the shared systems once; the routines use _cache, _connection and
        /// _authentication without null checks, so they depend on this having run first.
        /// </summary>
        private void Awake()
        {
            _authentication = EchoApp.GetSharedSystem<AuthenticationSystem>();
            _connection = EchoApp.GetSharedSystem<ConnectionSystem>();
            _cache = EchoApp.GetSharedSystem<CacheSystem>();
        }

        /// <summary>
        /// Maps the current user's licensetype to a product code: "prod" gives liveProductCode,
        /// "dev" gives developmentProductCode, and a missing system, user, type or any other value
        /// gives an empty string after logging.
        /// </summary>
        private string GetProductCodeBasedOnLicenseType()
        {
            Debug.Log("[LicenseSystem] LicenseType: " + EchoApp.GetSharedSystem<AuthenticationSystem>()?.currentUser?.licensetype);
            if (_authentication == null)
            {
                Debug.LogError("Product code type requires an authentication system to be present.");
                return string.Empty;
            }
            if (_authentication.currentUser == null)
            {
                Debug.LogError("No currentUser is set.");
                return string.Empty;
            }
            if (_authentication.currentUser.licensetype == null)
            {
                Debug.LogError("licenseType is not set for currentUser.");
                return string.Empty;
            }
            switch (_authentication.currentUser.licensetype)
            {
                case "prod":
                    return liveProductCode;
                case "dev":
                    return developmentProductCode;
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// Builds the cache file name as device id plus product code plus ".cache"; the routines
        /// build the same name inline, so both must follow the same pattern for a cached license to
        /// be found.
        /// </summary>
        public string GetCacheFileName()
        {
            string hardwareId = SystemInfo.deviceUniqueIdentifier;
            
            string productCode = GetProductCodeBasedOnLicenseType();

            string cacheFileName = hardwareId + productCode + ".cache";
            return cacheFileName;
        }

        /// <summary>
        /// Checks the license based on hardwareId
        /// </summary>
        public void CheckNodeLicense()
        {
            // Skipping reports success at once, without reading the cache or the network.
            if (skipLicenseCheck)
            {
                LicenseCheckSuccess?.Invoke(LicenseCheckType.SKIPPED_CHECK);
                return;
            }
            // Catches failures raised while gathering the device id and product code and reports
            // them as a check failure.
            try
            {
                string hardwareId = SystemInfo.deviceUniqueIdentifier;
                string productCode = GetProductCodeBasedOnLicenseType();

                // An empty key makes CheckLicenseRoutine fall back to the key stored in the loaded
                // license data.
                StartCoroutine(CheckLicenseRoutine(hardwareId, string.Empty, productCode));
            }
            catch (Exception ex)
            {
                Debug.Log("[LicenseSystem] Not all license parameters are loaded correctly: " + ex.Message);
                OnLicenseCheckFailed(ex.Message);
            }
        }

        /// <summary>
        /// Extract and return a custom field from the license.
        /// </summary>
        /// <param name="fieldName"></param>
        /// <returns></returns>
        public string GetCustomFieldValue(string fieldName)
        {
            // Linear search by exact, case-sensitive name; the first match wins and a missing
            // field logs a warning and returns null.
            foreach (CustomFieldData customField in ActiveLicenseDataFromAPI.custom_fields)
            {
                if (customField.name == fieldName)
                {
                    return customField.value;
                }
            }
            Debug.LogWarning($"[LicenseSystem] Failed to find custom field {fieldName} in license data.");
            return null;
        }

        /// <summary>
        /// Returns if the license has AI functionality
        /// </summary>
        /// <returns></returns>
        public bool GetWantsAIFeatures()
        {
            // A missing or unparsable "Wants AI" field counts as true, so AI stays wanted unless
            // the license explicitly says "false".
            if(bool.TryParse(GetCustomFieldValue("Wants AI"), out bool hasAI))
            {
                return hasAI;
            }
            
            return true;
        }

        /// <summary>
        /// Returns the allowed amount of concurrent explore sessions.
        /// </summary>
        /// <returns></returns>
        public int GetConcurrentExplore()
        {
            if (skipLicenseCheck) return MaxConcurrentExplores;

            // With no usable "Concurrent Explore" field the method falls back to a single session.
            if (int.TryParse(GetCustomFieldValue("Concurrent Explore"), out int solutionExplores))
            {
                return solutionExplores;
            }

            return 1; //If the license was not recognized return 1.
        }

        /// <summary>
        /// Returns the "level" of the license tierlist.
        /// </summary>
        /// <returns></returns>
        public SubscriptionTier GetSubscriptionTier()
        {
            // Skipped checks report the NONE tier, unlike GetConcurrentExplore, which reports the
            // maximum.
            if (skipLicenseCheck)return SubscriptionTier.NONE;

            if (int.TryParse(GetCustomFieldValue("Tier"), out int tier))
            {
                // The parsed integer is cast straight to the enum, so "2" becomes the member with
                // value 2.
                return (SubscriptionTier)tier;
            }

            return SubscriptionTier.NONE;
        }

        /// <summary>
        /// Returns if the user can use AI functionality
        /// </summary>
        /// <returns></returns>
        public bool GetCanUseAI()
        {
            // A missing or unparsable "Uses AI" field denies AI outright; when it parses, "Wants
            // AI" must also allow it, so "True" plus a missing "Wants AI" gives true.
            if (bool.TryParse(GetCustomFieldValue("Uses AI"), out bool usesAI) == false)
            {
                return false;
            }

            bool wantsAI = GetWantsAIFeatures();

            return usesAI && wantsAI;
        }

        /// <summary>
        /// Check if the user already have a license in the LicenseManager.
        /// </summary>
        /// <param name="username"></param>
        private void CheckLicenseForUser(string username)
        {
            string productCode = GetProductCodeBasedOnLicenseType();

            // Starts the organization-endpoint check; its result arrives through
            // LicenseCheckSuccess or a failure event, not through a return value.
            StartCoroutine(CheckLicenseForUserRoutine(SystemInfo.deviceUniqueIdentifier, username, productCode));
        }


        /// <summary>
        /// Attempts to activate a license key for a node (hardware).
        /// Once a license is activated it will also be checked in the API.
        /// </summary>
        /// <param name="licenseKey"></param>
        public void ActivateLicenseKey(string licenseKey)
        {
            // Skipping raises the check event rather than LicenseActivateSuccess and starts no
            // routine, so IsActivatingLicense stays false.
            if (skipLicenseCheck)
            {
                LicenseCheckSuccess?.Invoke(LicenseCheckType.SKIPPED_CHECK);
                return;
            }
            Debug.Log("[LicenseSystem] Activating license with key: " + licenseKey);

            string hardwareId = SystemInfo.deviceUniqueIdentifier;
            string productCode = GetProductCodeBasedOnLicenseType();


            // Keeping the coroutine handle is what makes IsActivatingLicense true until
            // ActivateLicenseRoutine clears it.
            _licenseActivationRoutine = StartCoroutine(ActivateLicenseRoutine(hardwareId, licenseKey, productCode));
        }

        public void ActivateLicenseUser(string username)
        {
            if (_forceInvalidLicense)
            {
                OnLicenseActivationFailed("Forced invalid license for testing purposes.");
                return;
            }
            if (skipLicenseCheck)
            {
                LicenseCheckSuccess?.Invoke(LicenseCheckType.SKIPPED_CHECK);
                return;
            }
            string hardwareId = SystemInfo.deviceUniqueIdentifier;
            string productCode = GetProductCodeBasedOnLicenseType();

            // Unlike key activation, this coroutine is not stored in _licenseActivationRoutine, so
            // IsActivatingLicense does not cover it.
            StartCoroutine(ActivateLicenseForUserRoutine(hardwareId, username, productCode));
        }

        public void DeactivateLicenseUser(string username)
        {
        }

        public void DeactivateLicenseKey(string licenseKey)
        {
            Debug.Log("[LicenseSystem] Deactivating license with key: " + licenseKey);

            string hardwareId = SystemInfo.deviceUniqueIdentifier;
            string productCode = GetProductCodeBasedOnLicenseType();

            // Its only visible outcome is log output and, on success, removal of the cache file;
            // no event is raised.
            StartCoroutine(DeactivateLicenseRoutine(hardwareId, licenseKey, productCode));
        }

        /// <summary>
        /// Asks the organization endpoint for this user's license on this device, using the current
        /// user's access token. On success it replaces the license data, recomputes the parameters
        /// and raises API_CHECK, but unlike the key-based check it does not write the cache.
        /// </summary>
        private IEnumerator CheckLicenseForUserRoutine(string hardwareId, string username, string productCode)
        {
            Debug.Log($"[LicenseSystem] Checking {productCode} license with user: {username} for device: {hardwareId}");

            UserInOrganization currentUser = _authentication.currentUser;

            using UnityWebRequest request = UnityWebRequest.Post($"{currentUser.api_url}CheckLicense", new WWWForm());
            var userDataToActivate = new UserToActivateData()
            {
                hardware_id = hardwareId,
                product = productCode,
                username = username
            };

            string jsonFieldsToActivate = JsonUtility.ToJson(userDataToActivate);
            // The response is decrypted below under the same flag, so both sides must agree on
            // whether encryption is on.
            if (skipEncryption == false)
            {
                jsonFieldsToActivate = EncryptionUtility.EncryptString(jsonFieldsToActivate);
            }
            byte[] jsonToSendAsBytes = new UTF8Encoding().GetBytes(jsonFieldsToActivate);

            request.SetRequestHeader("Auth0-Token", currentUser.api_access_token);
            request.uploadHandler = new UploadHandlerRaw(jsonToSendAsBytes);
            yield return request.SendWebRequest();

            // A transport or HTTP failure is reported through the activation failure path with the
            // request's error text.
            if (request.result != UnityWebRequest.Result.Success)
            {
                Debug.Log($"[LicenseSystem] License check failed: {request.downloadHandler.text}");
                OnLicenseActivationFailed(request.error);
                yield break;
            }
            string fieldsRecieved = request.downloadHandler.text;
            if (skipEncryption == false)
            {
                fieldsRecieved = EncryptionUtility.DecryptString(fieldsRecieved);
            }

            // The endpoint can answer with a text prefix followed by a JSON object: the JSON
            // starts at the first '{', its "message" is mapped to a readable text, and
            // LicenseCheckFail is raised directly without setting the SomethingWentWrong text.
            if (fieldsRecieved.StartsWith("Unexpected error"))
            {
                int jsonStartIndex = fieldsRecieved.IndexOf('{');
                string jsonOnlyString = fieldsRecieved.Substring(jsonStartIndex);
                
                JObject errorJson = JObject.Parse(jsonOnlyString);
                string errorMessage = errorJson["message"].ToString();

                string readableMessage = GetMessageFromLicenseError(errorMessage);
                LicenseCheckFail?.Invoke(readableMessage);
                yield break;
            }

            Debug.Log("[LicenseSystem] License check result from API..." + fieldsRecieved);
            ActiveLicenseDataFromAPI = JsonUtility.FromJson<ActiveLicenseData>(fieldsRecieved);
            // Stamping the check date makes UpdateLicenseParameters compute the validation
            // countdown.
            ActiveLicenseDataFromAPI.last_online_license_check = DateTime.UtcNow.ToString("dd-MM-yyyy");

            UpdateLicenseParameters();

            LicenseCheckSuccess?.Invoke(LicenseCheckType.API_CHECK);
        }

        /// <summary>
        /// Runs in two modes. If neither license_active nor license_enabled is set, it tries the
        /// cache first: a cached license that is active, enabled and still inside its validation
        /// window passes without the network, needing an offline-license field only when offline.
        /// Otherwise it queries check_license, caches the answer and decides from License_Active.
        /// If data is already loaded, it passes at once unless offline without an offline license.
        /// </summary>
        private IEnumerator CheckLicenseRoutine(string hardwareId, string licenseKey, string productCode)
        {
            if (ActiveLicenseDataFromAPI.license_active == false &&
                ActiveLicenseDataFromAPI.license_enabled == false)
            {
                Debug.Log("[LicenseSystem] No license data loaded, checking cache...");
                // Same file name as GetCacheFileName builds; an empty or missing cache leaves the
                // fields unchanged.
                string result = _cache.ReadTextFromCache($"{hardwareId}{productCode}.cache");
                if(!string.IsNullOrEmpty(result))
                {
                    ActiveLicenseDataFromAPI = JsonUtility.FromJson<ActiveLicenseData>(result);
                    UpdateLicenseParameters();
                }
                // A failed parse leaves zero, which sends the flow on to the online re-check.
                float.TryParse(License_DaysLeftToValidateLicense, out float daysLeftOnLicense);
                if (License_Active && License_Enabled)
                {
                    Debug.Log("[LicenseSystem] Loaded from cache");
                    Debug.Log("[LicenseSystem] Validating license");
                    if (daysLeftOnLicense > 0)
                    {
                        if(_connection.HasConnection == false)
                        {
                            Debug.Log("[LicenseSystem] We are offline. Checking for offline server license");
                            // Here the field name is compared upper-cased, so any casing of "Has
                            // Offline License" matches.
                            for (int i = 0; i < ActiveLicenseDataFromAPI.custom_fields.Count; i++)
                            {
                                if (ActiveLicenseDataFromAPI.custom_fields[i].name.ToUpper() == "HAS OFFLINE LICENSE")
                                {
                                    bool.TryParse(ActiveLicenseDataFromAPI.custom_fields[i].value, out License_HasOfflineLicense);
                                }
                            }

                            if (License_HasOfflineLicense == false)
                            {
                                Debug.Log("[LicenseSystem] No offline server license found");
                                OnLicenseCheckFailed("No offline license available.");
                                yield break;
                            }
                        }
                        LicenseCheckSuccess?.Invoke(LicenseCheckType.API_CHECK);
                        yield break;
                    }

                    // Reached when the countdown is zero or below, for example when
                    // forceLicenseValidation set it to "0"; an online check is needed from here.
                    Debug.Log("[LicenseSystem] The DaysUntilOnlineLicenseCheck is less than 1, so we need to check if we are online to check the licensemanager");
                    if (_connection.HasConnection == false)
                    {
                        Debug.Log("[LicenseSystem] The DaysUntilOnlineLicenseCheck is less than 1, but we are offline. Need to raise error to go online to check the license.");
                        OnLicenseCheckFailed("requires online connection to check the license.");
                        yield break;
                    }
                }

                // A cached license that is inactive, disabled or expired also falls through to
                // here and is rechecked online with its stored key.
                if (string.IsNullOrEmpty(licenseKey))
                {
                    licenseKey = ActiveLicenseDataFromAPI.license_key;
                }
                if (licenseKey != string.Empty)
                {
                    Debug.Log("[LicenseSystem] Checking License API for license information...");
                    // Key-based checks send all parameters in the query string; the Date header
                    // and its signature authenticate the request.
                    string requestUrl = $"{BaseUrl}check_license?hardware_id={hardwareId}&license_key={licenseKey}&product={productCode}";
                    // RFC 1123 format; the same string is signed and sent as the Date header, so
                    // the two must come from this one value.
                    string timestamp = DateTime.UtcNow.ToString("r");

                    string signature = CreateSignature(timestamp, Shared_Key);

                    using UnityWebRequest webRequest = UnityWebRequest.Get(requestUrl);
                    webRequest.SetRequestHeader("Date", timestamp);
                    webRequest.SetRequestHeader("Authorization", $"algorithm = \"hmac-sha256\", headers = \"date\", signature = \"{signature}\", apikey = \"{API_Key}\"");
                    webRequest.SetRequestHeader("Content-Type", "application/json");

                    yield return webRequest.SendWebRequest();

                    if (webRequest.result != UnityWebRequest.Result.Success)
                    {
                        // The failure message is the raw response body.
                        OnLicenseCheckFailed(webRequest.downloadHandler.text);
                        yield break;
                    }

                    string apiResult = webRequest.downloadHandler.text;

                    Debug.Log("[LicenseSystem] Evaluating online license information...");

                    ActiveLicenseDataFromAPI = JsonUtility.FromJson<ActiveLicenseData>(apiResult);
                    ActiveLicenseDataFromAPI.last_online_license_check = DateTime.UtcNow.ToString("dd-MM-yyyy");

                    UpdateLicenseParameters();

                    string serializedLicenseData = JsonUtility.ToJson(ActiveLicenseDataFromAPI);
                    string cacheFileName = $"{hardwareId}{productCode}.cache";

                    // Overwrites any earlier cache, so a later offline start sees this latest
                    // state.
                    _cache.StoreTextToCache(serializedLicenseData, cacheFileName);

                    if (License_Active)
                    {
                        if(_connection.HasConnection == false)
                        {
                            //We also need to let the player check that we have an offline photon license.

                            if (HasOfflinePhotonLicense() == false) { yield break; }
                        }
                        LicenseCheckSuccess?.Invoke(LicenseCheckType.API_CHECK);
                    }
                    else
                    {
                        //Here we have the case where we have to recheck if the end date is expired or not.
                        double daysLeft_ = (DateTime.ParseExact(License_EndDate, "dd-MM-yyyy", null) - DateTime.UtcNow).TotalDays;
                        Debug.Log(string.Format("days left: {0}", daysLeft_));

                        if (daysLeft_ < 0)
                        {
                            Debug.Log("[LicenseSystem] License has expired");
                            OnLicenseCheckFailed("License has expired.");
                        }
                        else
                        {
                            OnLicenseCheckFailed("Current license is not active.");
                        }
                    }

                }
                else
                {
                    OnLicenseCheckFailed("No licensekey available to check the license API");
                }
            }
            else
            {
                // Data that is already loaded is trusted without a new request; only the
                // offline-license rule is applied again.
                if(_connection.HasConnection == false)
                {
                    if (HasOfflinePhotonLicense() == false) { yield break; }
                }
                LicenseCheckSuccess?.Invoke(LicenseCheckType.API_CHECK);
            }
        }

        /// <summary>
        /// Looks for a custom field named exactly "Has Offline License" (case-sensitive, unlike the
        /// upper-cased test in CheckLicenseRoutine). It reports the check failure itself before
        /// returning false, so callers must not report again.
        /// </summary>
        private bool HasOfflinePhotonLicense()
        {
            for (int i = 0; i < ActiveLicenseDataFromAPI.custom_fields.Count; i++)
            {
                if (ActiveLicenseDataFromAPI.custom_fields[i].name == "Has Offline License")
                {
                    bool.TryParse(ActiveLicenseDataFromAPI.custom_fields[i].value, out License_HasOfflineLicense);
                }
            }
            if (License_HasOfflineLicense == false)
            {
                OnLicenseCheckFailed("Requires an offline license to run in offline mode.");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Will handle the activation demand with the user, requires an authentication to retrieve the user token.
        /// </summary>
        /// <param name="hardwareId"></param>
        /// <param name="username"></param>
        /// <param name="productCode"></param>
        /// <returns></returns>
        IEnumerator ActivateLicenseForUserRoutine(string hardwareId, string username, string productCode)
        {
            // Activates through the organization endpoint with the current user's token. After a
            // response it calls CheckLicenseForUser, which starts a separate coroutine to fetch
            // and apply the license details.
            Debug.Log($"[LicenseSystem] Activating {productCode} license with user: {username} for device: {hardwareId}");

            UserInOrganization currentUser = _authentication.currentUser;
            using UnityWebRequest request = UnityWebRequest.Post($"{currentUser.api_url}ActivateLicense", new WWWForm());
            var userDataToActivate = new UserToActivateData()
            {
                hardware_id = hardwareId,
                product = productCode,
                username = username
            };

            string jsonFieldsToActivate = JsonUtility.ToJson(userDataToActivate);
            if (skipEncryption == false)
            {
                jsonFieldsToActivate = EncryptionUtility.EncryptString(jsonFieldsToActivate);
            }
            byte[] jsonToSendAsBytes = new UTF8Encoding().GetBytes(jsonFieldsToActivate);

            request.SetRequestHeader("Auth0-Token", currentUser.api_access_token);
            request.uploadHandler = new UploadHandlerRaw(jsonToSendAsBytes);
            yield return request.SendWebRequest();

            // Any response text containing "error" counts as a failure even with an HTTP success;
            // this test runs on the raw body, before decryption.
            if (request.result != UnityWebRequest.Result.Success || request.downloadHandler.text.Contains("error"))
            {
                Debug.Log($"[LicenseSystem] Activation failed: {request.downloadHandler.text}");
                OnLicenseActivationFailed(request.error);
                yield break;
            }
            else
            {
                string fieldsRecieved = request.downloadHandler.text;
                if (skipEncryption == false)
                {
                    fieldsRecieved = EncryptionUtility.DecryptString(fieldsRecieved);
                }
                // Covers the parsing of the error JSON and of the license data, reporting a
                // problem there as an activation failure.
                try
                {
                    if (fieldsRecieved.StartsWith("Unexpected error"))
                    {
                        int jsonStartIndex = fieldsRecieved.IndexOf('{');
                        string jsonOnlyString = fieldsRecieved.Substring(jsonStartIndex);
                        JObject errorJson = JObject.Parse(jsonOnlyString);
                        string errorMessage = errorJson["message"].ToString();

                        string readableMessage = GetMessageFromLicenseError(errorMessage);
                        OnLicenseActivationFailed(readableMessage);
                    }
                    else
                    {
                        // The license data is replaced here, but the parameters are only
                        // recomputed by the check that follows.
                        ActiveLicenseDataFromAPI = JsonUtility.FromJson<ActiveLicenseData>(fieldsRecieved);
                    }
                }
                catch (System.Exception ex)
                {
                    Debug.Log($"[LicenseSystem] There was a problem activating the license: {ex.Message}");
                    OnLicenseActivationFailed(ex.Message);
                    yield break;
                }
                Debug.Log($"[LicenseSystem] Activated for user: {username}");
                // The check starts a new coroutine, so this routine ends before the check result
                // arrives.
                CheckLicenseForUser(username);
            }
        }

        /// <summary>
        /// Handles a license activation demand with a license key.
        /// </summary>
        /// <param name="hardwareId"></param>
        /// <param name="licenseKey"></param>
        /// <param name="productCode"></param>
        /// <returns></returns>
        IEnumerator ActivateLicenseRoutine(string hardwareId, string licenseKey, string productCode)
        {
            // Activates the key via activate_license, raises LicenseActivateSuccess, then fetches
            // check_license to fill the license data and cache. If the fetch fails, activation
            // still counts as done and only a log line is written.
            Debug.Log($"[LicenseSystem] Activating {productCode} license with key: {licenseKey} for device: {hardwareId}");

            string requestUrl = $"{BaseUrl}activate_license";

            string timestamp = DateTime.UtcNow.ToString("r");

            //Create the signature based on the LicenseSpring documentation.
            string signature = CreateSignature(timestamp, Shared_Key);

            LicensekeyToActivateData licenseDataToActivate = new LicensekeyToActivateData()
            {
                hardware_id = hardwareId,
                product = productCode,
                license_key = licenseKey
            };

            string jsonFieldsToActivate = JsonUtility.ToJson(licenseDataToActivate);
            byte[] jsonToSendAsBytes = Encoding.UTF8.GetBytes(jsonFieldsToActivate);

            // UnityWebRequest.Post needs a form, so an empty one is passed and the JSON body is
            // attached through the upload handler instead.
            WWWForm emptyForm = new WWWForm();

            using (UnityWebRequest activationRequest = UnityWebRequest.Post(requestUrl, emptyForm))
            {
                activationRequest.uploadHandler = new UploadHandlerRaw(jsonToSendAsBytes);
                activationRequest.SetRequestHeader("Date", timestamp);
                activationRequest.SetRequestHeader("Authorization", $"algorithm = \"hmac-sha256\", headers = \"date\", signature = \"{signature}\", apikey = \"{API_Key}\"");
                activationRequest.SetRequestHeader("Content-Type", "application/json");

                yield return activationRequest.SendWebRequest();

                if (activationRequest.result != UnityWebRequest.Result.Success)
                {
                    // On failure the reported message is the "code" property of the JSON error
                    // body.
                    string extractedMessage = JObject.Parse(activationRequest.downloadHandler.text)["code"].ToString();

                    OnLicenseActivationFailed(extractedMessage);
                    // Cleared before leaving so IsActivatingLicense turns false after a failure
                    // too.
                    _licenseActivationRoutine = null;
                    yield break;
                }

                Debug.Log($"[LicenseSystem] Activated with key: {licenseKey}");
                LicenseActivateSuccess?.Invoke(licenseKey);

                requestUrl = $"{BaseUrl}check_license?hardware_id={hardwareId}&license_key={licenseKey}&product={productCode}";
                // A new timestamp and signature are made because the Date header must match the
                // signature on this second request.
                timestamp = DateTime.UtcNow.ToString("r");

                signature = CreateSignature(timestamp, Shared_Key);

                using UnityWebRequest getLicenseRequest = UnityWebRequest.Get(requestUrl);
                getLicenseRequest.SetRequestHeader("Date", timestamp);
                getLicenseRequest.SetRequestHeader("Authorization", $"algorithm = \"hmac-sha256\", headers = \"date\", signature = \"{signature}\", apikey = \"{API_Key}\"");
                getLicenseRequest.SetRequestHeader("Content-Type", "application/json");

                yield return getLicenseRequest.SendWebRequest();

                if (getLicenseRequest.result != UnityWebRequest.Result.Success)
                {
                    Debug.Log($"[LicenseSystem] Failed to retrieve license information to write to cache: {getLicenseRequest.downloadHandler.text}");
                }
                else
                {
                    string result = getLicenseRequest.downloadHandler.text;

                    ActiveLicenseDataFromAPI = JsonUtility.FromJson<ActiveLicenseData>(result);
                    ActiveLicenseDataFromAPI.last_online_license_check = DateTime.UtcNow.ToString("dd-MM-yyyy");

                    // This path does not raise LicenseCheckSuccess; callers learn of activation
                    // only through LicenseActivateSuccess.
                    UpdateLicenseParameters();

                    string serializedLicenseData = JsonUtility.ToJson(ActiveLicenseDataFromAPI);

                    _cache.StoreTextToCache(serializedLicenseData, $"{hardwareId}{productCode}.cache");
                }
            }
            _licenseActivationRoutine = null;
        }

        /// <summary>
        /// Handles deactivation of a license
        /// </summary>
        /// <param name="hardwareId"></param>
        /// <param name="licenseKey"></param>
        /// <param name="productCode"></param>
        /// <returns></returns>
        IEnumerator DeactivateLicenseRoutine(string hardwareId, string licenseKey, string productCode)
        {
            // Sends the parameters both in the query string and as the JSON body, and removes the
            // local cache only on success, so a failed deactivation leaves the cached license
            // usable.
            Debug.Log($"[LicenseSystem] Deactivating {productCode} license with key: {licenseKey} for device: {hardwareId}");

            string requestUrl = $"{BaseUrl}deactivate_license?hardware_id={hardwareId}&license_key={licenseKey}&product={productCode}";

            string timestamp = DateTime.UtcNow.ToString("r");

            //Create the signature based on the LicenseSpring documentation.
            string signature = CreateSignature(timestamp, Shared_Key);


            LicensekeyToActivateData dataToDeactivate = new LicensekeyToActivateData()
            {
                hardware_id = hardwareId,
                product = productCode,
                license_key = licenseKey
            };

            string jsonFieldsToDeactivate = JsonUtility.ToJson(dataToDeactivate);
            byte[] jsonToSendAsBytes = new UTF8Encoding().GetBytes(jsonFieldsToDeactivate);

            WWWForm emptyForm = new WWWForm();

            using UnityWebRequest request = UnityWebRequest.Post(requestUrl, emptyForm);
            request.uploadHandler = new UploadHandlerRaw(jsonToSendAsBytes);
            request.SetRequestHeader("Date", timestamp);
            request.SetRequestHeader("Authorization", $"algorithm = \"hmac-sha256\", headers = \"date\", signature = \"{signature}\", apikey = \"{API_Key}\"");
            request.SetRequestHeader("Content-Type", "application/json");

            yield return request.SendWebRequest();

            if (request.result != UnityWebRequest.Result.Success)
            {
                Debug.Log($"[LicenseSystem] Deactivation of license {licenseKey} failed: {request.downloadHandler.text}");
                yield break;
            }
            Debug.Log($"[LicenseSystem] License deactivated with key: {licenseKey}");

            _cache.DeleteCacheFile($"{hardwareId}{productCode}.cache");
        }


        #region license api communication

        /// <summary>
        /// Creates the signature based on the LicenseSpring documentation.
        /// </summary>
        /// <param name="date"></param>
        /// <param name="sharedKey"></param>
        /// <returns></returns>
        static string CreateSignature(string date, string sharedKey)
        {
            string signingString = BaseSigningString(date);
            return EncodeSignature(signingString, sharedKey);
        }
        /// <summary>
        /// Returns the base signing string for the signature.
        /// </summary>
        /// <param name="date"></param>
        /// <returns></returns>
        static string BaseSigningString(string date)
        {
            // The signed text is "licenseSpring", a newline, then "date: " followed by the Date
            // header value.
            return $"licenseSpring\ndate: {date}";
        }

        /// <summary>
        /// Encodes the signature using the signing string and shared key.
        /// </summary>
        /// <param name="signingString"></param>
        /// <param name="sharedKey"></param>
        /// <returns></returns>
        static string EncodeSignature(string signingString, string sharedKey)
        {
            // HMAC-SHA256 over the ASCII bytes of the signing string, keyed by the ASCII bytes of
            // the shared key; the 32-byte hash is returned Base64-encoded.
            HMACSHA256 hmac = new(Encoding.ASCII.GetBytes(sharedKey));
            byte[] bytes = Encoding.ASCII.GetBytes(signingString);
            byte[] signature = hmac.ComputeHash(bytes);
            return Convert.ToBase64String(signature);
        }
        #endregion

        /// <summary>
        /// Recomputes the License_* fields from ActiveLicenseDataFromAPI and must run after every
        /// replacement of that data. The end date is the validity period reformatted as dd-MM-yyyy,
        /// or tomorrow when none is given. Days left are measured from the start of that date to
        /// now in UTC, so a validity date of today already gives a negative value. The countdown is
        /// LicenseCheckInterval minus days left: 30 with 12.5 days left gives "17.5".
        /// </summary>
        private void UpdateLicenseParameters()
        {
            License_Enabled = ActiveLicenseDataFromAPI.license_enabled;
            License_Type = ActiveLicenseDataFromAPI.license_type;
            License_Key = ActiveLicenseDataFromAPI.license_key;

            if (string.IsNullOrEmpty(ActiveLicenseDataFromAPI.validity_period))
            {
                // An empty validity period yields tomorrow's date, so days left falls between 0
                // and 1 and the license can stay active.
                License_EndDate = DateTime.Now.AddDays(1).ToString("dd-MM-yyyy");
            }
            else
            {
                License_EndDate = DateTime.Parse(ActiveLicenseDataFromAPI.validity_period).ToString("dd-MM-yyyy");
            }

            double daysLeft = (DateTime.ParseExact(License_EndDate, "dd-MM-yyyy", null) - DateTime.UtcNow).TotalDays;

            if (!string.IsNullOrEmpty(ActiveLicenseDataFromAPI.last_online_license_check))
            {
                // Invariant culture keeps the decimal point as "." in the stored text.
                License_DaysLeftToValidateLicense = (LicenseCheckInterval - daysLeft).ToString(CultureInfo.InvariantCulture);
                if (forceLicenseValidation)
                {
                    License_DaysLeftToValidateLicense = "0";
                }
            }

            for (int i = 0; i < ActiveLicenseDataFromAPI.custom_fields.Count; i++)
            {
                if (ActiveLicenseDataFromAPI.custom_fields[i].name == "Concurrent Explore")
                {
                    int.TryParse(ActiveLicenseDataFromAPI.custom_fields[i].value, out License_ConcurrentExploreSessions);
                }
            }

            // Activity depends on license_active and the end date only; license_enabled does not
            // enter into it.
            if (ActiveLicenseDataFromAPI.license_active == false || daysLeft < 0)
            {
                License_Active = false;
            }
            else
            {
                License_Active = true;
            }

            if (forceLicenseExpired)
            {
                License_Active = false;
            }
        }

        //EVENT HELPERS
        private void OnLicenseCheckFailed(string message)
        {
            Echo.Platform.SomethingWentWrong.text = message;
            LicenseCheckFail?.Invoke(message);
        }
        /// <summary>
        /// Same as OnLicenseCheckFailed, but notifies listeners of a failed activation.
        /// </summary>
        private void OnLicenseActivationFailed(string message)
        {
            Echo.Platform.SomethingWentWrong.text = message;
            LicenseActivateFail?.Invoke(message);
        }


        /// <summary>
        /// Returns a readable message to display to the player for the license error.
        /// </summary>
        /// <param name="errorMessage"></param>
        /// <returns></returns>
        private string GetMessageFromLicenseError(string errorMessage)
        {
            string readableMessage; //A more friendly error message for the players.

            switch (errorMessage)
            {
                case "Username does not exist or the wrong password provided.":
                    readableMessage = "No license found";
                    break;
                case "This license key has already been activated the maximum number of times.":
                    readableMessage = "License has reached maximum activations.";
                    break;
                default:
                    readableMessage = "Unexpected error occured while checking license.";
                    break;
            }

            return readableMessage;
        }
    }
}
