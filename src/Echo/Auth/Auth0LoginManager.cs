/*
 * Runs an Auth0 device-code login for a Unity UI and tracks the result. Awake picks the dev or
 * prod values from the Auth0Settings asset and builds the SDK clients and a PlayerPrefs credential
 * manager. StartLoginFlow then restores a saved session, starts the device flow by itself, or
 * shows the login button. Both login paths fetch user info when the scope asks for openid, fill
 * the static CurrentLocalCredentials, and pass the token to AuthenticationSystem, whose callback
 * result string decides between logged in and error. SetLoginState shows one panel per LoginState,
 * while _isOperationInProgress and _deviceFlowId keep overlapping device flows from both applying
 * results.
 */
using System;
using System.Runtime.CompilerServices;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Text;
using Auth0.AuthenticationApi;
using Auth0.AuthenticationApi.Models;
using Auth0.Api.Credentials;
using Auth0.Api;
using Auth0.Core.Exceptions;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using UnityEngine.Events;
using Newtonsoft.Json.Linq;
using Utilities.Extensions;
using Echo.Guide.Auth;
using Echo.Platform;
using UnityEngine.Localization;
using OpenUtility.Data;
using Debug = UnityEngine.Debug;

namespace Echo.Auth
{
    /// <summary>
    /// A scene component whose panels, buttons, localized strings and events are all assigned in
    /// the inspector, and which must be enabled for StartLoginFlow to do anything.
    /// </summary>
    public class Auth0LoginManager : MonoBehaviour
    {
        //========================================================
        // Static & Internal Credential Storage
        //========================================================

        [Header("Login Status")]
        [SerializeField] private TMP_Text loginStatusText;
        /// <summary>
        /// Set in Awake to the native client id; the device-code request, the credential manager
        /// and the logout URL all use this one value.
        /// </summary>
        string ClientId = "";
        /// <summary>
        /// Put into loginStatusText by OnEnable; SetLoginState blanks that text for every state
        /// except stateInitiation.
        /// </summary>
        [SerializeField] private LocalizedString loginChecking;
        [SerializeField] private LocalizedString loginSuccess;
        [SerializeField] private LocalizedString loginFailure;

        /// <summary>
        /// Static, so every instance reads and writes the same credentials; IsUserAuthenticated
        /// reads them, successful loads fill them, and logout and failures clear them.
        /// </summary>
        public static AuthCredentials CurrentLocalCredentials { get; private set; } = new AuthCredentials();

        //========================================================
        // Inspector & UI References
        //========================================================
        [Header("Project References")]
        [SerializeField] private ScriptableGameObject _activityManager;

        /// <summary>
        /// Serialized only so the current state shows in the inspector; the code changes it only
        /// through SetLoginState.
        /// </summary>
        [Header("Current state")]
        [SerializeField] private LoginState _currentLoginState;
        [Header("Configuration")]
        public Auth0Settings appAuth0Settings;
        /// <summary>
        /// Supplies defaultPopup for the logout confirmation.
        /// </summary>
        public MenuManagerBase _menuManager;
        /// <summary>
        /// When true, StartLoginFlow starts the device flow with no click from the initiation
        /// state, a restored session also fires onLoginSuccess, and AttemptDeviceLogin leaves the
        /// continue button hidden.
        /// </summary>
        public bool autoLoginOnStartUp;

        private bool isAuthenticated;
        private bool isAuth0ClientReady;

        [Header("Login Instructions")]
        public string loginURL = "";
        public string loginCode = "";

        [Header("UI Controls")]
        public Button loginButton;
        public Button continueButton;

        /// <summary>
        /// Each panel is keyed to one LoginState in Awake and only the panel of the current state
        /// stays active; stateError has no panel, so entering it hides all four.
        /// </summary>
        [Header("UI Panels")]
        public GameObject loggedOutPanel;
        public GameObject needDeviceCodeLoginPanel;
        public GameObject loggedInPanel;
        public GameObject initializePanel;

        [Header("UI Device Login Elements")]
        public TMP_InputField loginCodeText;
        public TMP_InputField loginURLText;

        [SerializeField] public LocalizedString contentPopupLogoutTitle;
        [SerializeField] public LocalizedString contentPopupLogoutText;
        [SerializeField] public LocalizedString errorUnexpected;
        [SerializeField] public LocalizedString errorUserConfiguration;

        /// <summary>
        /// onError fires from RaiseError on each failure path.
        /// </summary>
        [Header("Events")]
        public UnityEvent onLoginSuccess;
        public UnityEvent onLogoutSuccess;
        public UnityEvent onError;

        [Header("Debug options (optional)")]
        // Optional: Displaying status in UI Text components
        public TextMeshProUGUI statusDisplay;
        /// <summary>
        /// Chooses the Dev* fields of the settings asset in Awake instead of the production ones.
        /// </summary>
        public bool useDevTenant;


        //========================================================
        // Private Member Variables
        //========================================================

        // SDK API Clients
        private AuthApiClient _sdkDeviceFlowClient;
        private AuthenticationApiClient _sdkUserInfoClient;
        private PlayerPrefsCredentialsManager _appCredentialsManager;

        // State
        private bool _isOperationInProgress = false;
        /// <summary>
        /// Raised by one on each AttemptDeviceLogin call; a flow whose captured id no longer
        /// matches after its token exchange returns without touching state. Example: flow 1 is
        /// waiting, RefreshLoginCode starts flow 2, and when flow 1 gets tokens 1 != 2, so they are
        /// dropped.
        /// </summary>
        private int _deviceFlowId = 0;

        // App Services
        private AuthenticationSystem _authentication;

        /// <summary>
        /// Copied from the settings asset in Awake, with empty strings turned into null.
        /// </summary>
        private string Auth0SettingsAudience = "";
        private string Auth0SettingsDomain = "";
        private string Auth0SettingsClientIdWeb = "";
        private string Auth0SettingsClientIdNative = "";
        private string Auth0SettingsClientIdAndroid = "";

        /// <summary>
        /// Read by UpdateUIControls to decide whether the login button may show; set true after
        /// logout or failure and false after success.
        /// </summary>
        private bool _showLoginButtonOnThisScreen = false;

        // Helper for panel visibility management
        private Dictionary<LoginState, GameObject> _panels;

        //========================================================
        // Public Properties
        //========================================================

        public LoginState LoginState { get { return _currentLoginState; } }

        /// <summary>
        /// Depends only on the access-token validity of the static credentials, not on
        /// _currentLoginState, so it can be true while the UI shows another state.
        /// </summary>
        public static bool IsUserAuthenticated
        {
            get
            {
                return CurrentLocalCredentials.IsAccessTokenValid();
            }
        }

        /// <summary>
        /// Only resets isAuth0ClientReady; it starts no login.
        /// </summary>
        public void Authenticate()
        {
            isAuth0ClientReady = false;
        }

        /// <summary>
        /// Sets up panels, settings and clients in that order; an early return here leaves the SDK
        /// clients and credential manager null.
        /// </summary>
        private void Awake()
        {
            _authentication = EchoApp.GetSharedSystem<AuthenticationSystem>();
            
            // 1. Initialize Panel Dictionary safely
            _panels = new Dictionary<LoginState, GameObject>()
            {
                { LoginState.stateLoggedOut, loggedOutPanel },
                { LoginState.stateNeedDeviceCodeLogin, needDeviceCodeLoginPanel },
                { LoginState.stateLoggedIn, loggedInPanel },
                { LoginState.stateInitiation, initializePanel }
            };

            // Called before the settings checks, so the initialize panel shows even when
            // configuration is missing.
            SetLoginState(LoginState.stateInitiation);

            // Without the settings asset nothing else is built.
            if (appAuth0Settings == null)
            {
                Debug.LogError("Auth0Settings SO not assigned!");
                return;
            }


            if (useDevTenant)
            {
                Debug.Log("[Auth0LoginManager] Using DEV settings");
                // Empty settings become null so the checks below and the device-code Audience
                // treat them as absent.
                Auth0SettingsAudience = string.IsNullOrEmpty(appAuth0Settings.DevAudience) ? null : appAuth0Settings.DevAudience;
                Auth0SettingsDomain = string.IsNullOrEmpty(appAuth0Settings.DevDomain) ? null : appAuth0Settings.DevDomain;
                Auth0SettingsClientIdWeb = string.IsNullOrEmpty(appAuth0Settings.DevClientIdWeb) ? null : appAuth0Settings.DevClientIdWeb;
                Auth0SettingsClientIdNative = string.IsNullOrEmpty(appAuth0Settings.DevClientIdNative) ? null : appAuth0Settings.DevClientIdNative;
                Auth0SettingsClientIdAndroid = string.IsNullOrEmpty(appAuth0Settings.DevClientIdAndroid) ? null : appAuth0Settings.DevClientIdAndroid;
            }
            else
            {
                Debug.Log("[Auth0LoginManager] Using PROD settings");
                Auth0SettingsAudience = string.IsNullOrEmpty(appAuth0Settings.Audience) ? null : appAuth0Settings.Audience;
                Auth0SettingsDomain = string.IsNullOrEmpty(appAuth0Settings.Domain) ? null : appAuth0Settings.Domain;
                Auth0SettingsClientIdWeb = string.IsNullOrEmpty(appAuth0Settings.ClientIdWeb) ? null : appAuth0Settings.ClientIdWeb;
                Auth0SettingsClientIdNative = string.IsNullOrEmpty(appAuth0Settings.ClientIdNative) ? null : appAuth0Settings.ClientIdNative;
                Auth0SettingsClientIdAndroid = string.IsNullOrEmpty(appAuth0Settings.ClientIdAndroid) ? null : appAuth0Settings.ClientIdAndroid;
            }

            // Only the native client id is used by the login flow; the web and Android ids are
            // stored but not read here.
            ClientId = Auth0SettingsClientIdNative;

            // Also rejects whitespace-only values, which the null conversion above lets through.
            if (string.IsNullOrWhiteSpace(Auth0SettingsDomain) || string.IsNullOrWhiteSpace(ClientId))
            {
                Debug.LogError("Domain or ClientID missing in Settings SO!");
                return;
            }

            try
            {
                // Initialize clients for general platform communication
                _sdkDeviceFlowClient = new AuthApiClient(Auth0SettingsDomain);
                // The device-flow client handles device code and token calls, and the second
                // client is used only for user info.
                _sdkUserInfoClient  = new AuthenticationApiClient(Auth0SettingsDomain);
                
                // The credential manager is bound to the device-flow client and ClientId, so it
                // depends on the domain and client chosen above.
                _appCredentialsManager = new PlayerPrefsCredentialsManager(_sdkDeviceFlowClient, ClientId);
                
                Debug.Log("[Auth0LoginManager] Auth0 Clients Initialized.");
            }
            catch (Exception e)
            {
                Debug.LogError("[Auth0LoginManager] Error initializing Auth0 Clients: " + e.Message);
                // RaiseError shows the localized unexpected-error text and fires onError.
                RaiseError("Unexpected Error");
            }
        }

        private void Start()
        {
            // Requires the referenced object to carry a UserActivityManager; inactivity may then
            // log the user out through OnUserInactivityDetected.
            _activityManager.GetComponent<UserActivityManager>().InactivityDetected += OnUserInactivityDetected;
        }

        /// <summary>
        /// Picks one of three paths: a stored valid session is loaded, auto-login from initiation
        /// starts the device flow, and anything else shows the login button in the logged-out
        /// state.
        /// </summary>
        public async void StartLoginFlow()
        {
            if (!this.enabled)
            {
                return;
            }

            if (loginButton != null)
            {
                // Removing before adding keeps a single click listener however often this method
                // runs.
                loginButton.onClick.RemoveListener(OnLoginButtonClick);
                loginButton.onClick.AddListener(OnLoginButtonClick);
            }

            // Uses the credential manager built in Awake, so Awake must have completed its setup
            // first.
            if (_appCredentialsManager.HasValidCredentials())
            {
                Debug.Log("[Auth0LoginManager] Session found. Loading user data...");

                await LoadSdkSessionIntoLocalCredentials();
            }
            else if (autoLoginOnStartUp && _currentLoginState == LoginState.stateInitiation)
            {
                await AttemptDeviceLogin();
            }
            else
            {
                _showLoginButtonOnThisScreen = true;
                if (loginButton != null) loginButton.SetActive(true);
                if (continueButton != null) continueButton.SetActive(false);
                Debug.Log("[Auth0LoginManager] No Session found. Setting state to logged out...");
                SetLoginState(LoginState.stateLoggedOut);
            }
        }


        /// <summary>
        /// Marks an operation in progress, reads stored SDK credentials, optionally fetches user
        /// info, copies everything into CurrentLocalCredentials, and lets the AuthenticationSystem
        /// callback settle the final state.
        /// </summary>
        private async Task LoadSdkSessionIntoLocalCredentials()
        {
            _isOperationInProgress = true;
            UpdateUIControls();
            
            try
            {
                var sdkCreds = await _appCredentialsManager.GetCredentials();
                // No stored credentials means the session is gone, so both credential stores are
                // cleared and the user falls back to logged out.
                if (sdkCreds == null)
                {
                    CurrentLocalCredentials.Clear();
                    _appCredentialsManager.ClearCredentials();
                    _isOperationInProgress = false;
                    _showLoginButtonOnThisScreen = true;
                    SetLoginState(LoginState.stateLoggedOut);
                    UpdateUIControls(); // No longer in progress
                    return;
                }

                UserInfo userInfo = null;
                // The openid test ignores case, and a failed user-info call is only logged, so the
                // flow goes on with a null userInfo.
                if (appAuth0Settings.Scope.ToLower().Contains("openid") && !string.IsNullOrEmpty(sdkCreds.AccessToken))
                {
                    try
                    {
                        // Fetch user info from Auth0
                        userInfo = await _sdkUserInfoClient.GetUserInfoAsync(sdkCreds.AccessToken);
                    }
                    catch (Exception e)
                    {
                        Debug.LogError("[Auth0LoginManager] UserInfo Error: " + e.Message);
                    }
                }

                // Keeps the expiry saved with the stored credentials instead of working it out
                // again.
                CurrentLocalCredentials.StoreDetails(sdkCreds.IdToken, sdkCreds.AccessToken, sdkCreds.RefreshToken, sdkCreds.ExpiresAt, userInfo);

                // The callback result is compared with the text form of
                // UnityWebRequest.Result.Success, so any other string, including error messages,
                // counts as failure.
                _authentication.StoreDetails(userInfo, sdkCreds.AccessToken, resultString =>
                {
                    _isOperationInProgress = false;
                    if (resultString == UnityEngine.Networking.UnityWebRequest.Result.Success.ToString())
                    {
                        Debug.Log("[Auth0LoginManager] Organization details loaded successfully. Invoking onLoginSuccess.");
                        _showLoginButtonOnThisScreen = false;
                        // A restored session fires onLoginSuccess only with auto-login, while the
                        // device-flow path always fires it.
                        if (autoLoginOnStartUp)
                        {
                            onLoginSuccess?.Invoke();
                        }
                        _authentication.LoginSuccess();
                        SetLoginState(LoginState.stateLoggedIn);
                    }
                    else
                    {
                        Debug.LogError("[Auth0LoginManager] Failed to load organization details: " + resultString);
                        SomethingWentWrong.text = resultString;
                        _showLoginButtonOnThisScreen = true;
                        // stateError has no panel, so all panels hide and the error text plus
                        // onError carry the message.
                        SetLoginState(LoginState.stateError);
                        RaiseError("No Organization");
                        UpdateUIControls(); // No longer in progress
                    }
                });

            }
            catch (Exception e)
            {
                // Any failure while restoring wipes both credential stores, so the next start asks
                // for a fresh login.
                SomethingWentWrong.text = "[Auth0LoginManager] Error loading session: " + e.Message + ".";
                _appCredentialsManager.ClearCredentials();
                CurrentLocalCredentials.Clear();
                RaiseError("Unexpected Error");
                _isOperationInProgress = false;
                _showLoginButtonOnThisScreen = true;
                SetLoginState(LoginState.stateError);
            }
        }

        /// <summary>
        /// For a newly created object this runs after Awake, so _panels already exists; each
        /// re-enable returns the UI to the checking state.
        /// </summary>
        void OnEnable()
        {
            SetLoginState(LoginState.stateInitiation);
            LocalizationUtility.SetLocalizedString(loginStatusText, loginChecking);
        }


        /// <summary>
        /// Button entry point; async void lets the click handler start the awaited flow.
        /// </summary>
        public async void OnLoginButtonClick()
        {
            await AttemptDeviceLogin();
        }

        /// <summary>
        /// Clears old credentials, requests a device code, shows and opens the verification link,
        /// waits for the token exchange, then saves, stores and reports the tokens the same way a
        /// restored session does.
        /// </summary>
        public async Task AttemptDeviceLogin()
        {
            // Runs before the guard below, so the continue button appears even when the call then
            // returns at once.
            if (!autoLoginOnStartUp && continueButton != null)
            {
                continueButton.SetActive(true);
            }

            // Refuses a second flow while one is running, or when Awake failed to create the
            // client.
            if (_isOperationInProgress || _sdkDeviceFlowClient == null)
            {
                return;
            }
            _isOperationInProgress = true;
            // Capture this flow's id so later checks can tell whether a newer flow has replaced
            // it.
            int flowId = ++_deviceFlowId;

            try
            {
                // Clear any previous session first
                _appCredentialsManager.ClearCredentials();
                CurrentLocalCredentials.Clear();

                var deviceCodeResponse = await _sdkDeviceFlowClient.StartDeviceFlowAsync(
                    new DeviceCodeRequest
                    {
                        ClientId = ClientId,
                        Scope = appAuth0Settings.Scope,
                        Audience = string.IsNullOrEmpty(Auth0SettingsAudience) ? null : Auth0SettingsAudience
                    }
                );

                // Prefers the complete URI; otherwise a verification URI U and code C become
                // U?user_code=C.
                string verificationUrl = deviceCodeResponse.VerificationUriComplete ?? $"{deviceCodeResponse.VerificationUri}?user_code={deviceCodeResponse.UserCode}";

                // The fields show the plain URI and the code separately, so they can be typed in
                // by hand.
                this.loginURL = deviceCodeResponse.VerificationUri;
                this.loginURLText.text = deviceCodeResponse.VerificationUri;
                this.loginCode = deviceCodeResponse.UserCode;
                this.loginCodeText.text = deviceCodeResponse.UserCode;

                
                try {
                    // Shell execute opens the URL with the system's default handler; a failure is
                    // only logged and the user can still use the displayed code.
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = verificationUrl,
                        UseShellExecute = true
                    });
                } catch (Exception e) {
                    Debug.LogError($"[Auth0LoginController] Windows Browser Error: {e.Message}");
                }
                // Switch to the device-code panel before the potentially long token exchange wait.
                SetLoginState(LoginState.stateNeedDeviceCodeLogin);
                // Waits for the token exchange, passing the device code and the interval the
                // server returned.
                AccessTokenResponse tokenResponse = await _sdkDeviceFlowClient.ExchangeDeviceCodeAsync(
                        ClientId, deviceCodeResponse.DeviceCode, deviceCodeResponse.Interval);
                // A newer flow has started, so these tokens are dropped without being saved.
                if (flowId != _deviceFlowId) return;

                // Saving before the user-info call lets a later StartLoginFlow restore the session
                // even if the rest fails.
                _appCredentialsManager.SaveCredentials(tokenResponse, appAuth0Settings.Scope);

                UserInfo userInfo = null;
                if (appAuth0Settings.Scope.ToLower().Contains("openid") && !string.IsNullOrEmpty(tokenResponse.AccessToken))
                {
                    try
                    {
                        // Fetch user info from Auth0
                        userInfo = await _sdkUserInfoClient.GetUserInfoAsync(tokenResponse.AccessToken);
                    }
                    catch (Exception e)
                    {
                        Debug.LogError("[Auth0LoginController] UserInfo Error: " + e.Message);
                    }
                }

                // Expiry is worked out from now: ExpiresIn of 3600 gives a time one hour after
                // UtcNow.
                CurrentLocalCredentials.StoreDetails(tokenResponse.IdToken, tokenResponse.AccessToken, tokenResponse.RefreshToken, DateTimeOffset.UtcNow.AddSeconds(tokenResponse.ExpiresIn), userInfo);

                // On failure the callback leaves the login state unchanged and shows the error
                // text and login button instead.
                _authentication.StoreDetails(userInfo, tokenResponse.AccessToken, resultString =>
                {
                    _isOperationInProgress = false;
                    if (resultString == UnityEngine.Networking.UnityWebRequest.Result.Success.ToString())
                    {
                        _showLoginButtonOnThisScreen = false;
                        onLoginSuccess?.Invoke();
                        _authentication.LoginSuccess();
                        SetLoginState(LoginState.stateLoggedIn);
                    }
                    else
                    {
                        Debug.LogError("Failed to load organization details: " + resultString);
                        SomethingWentWrong.text = resultString;
                        RaiseError("No Organization");
                        _showLoginButtonOnThisScreen = true;
                        UpdateUIControls(); // No longer in progress
                    }
                });

            }
            catch (ApiException e)
            {
                Debug.LogError($"[Auth0LoginManager] Login Failed (Auth0 API Error): {e.Message}. Please try again.");
                if (flowId != _deviceFlowId) return;
                RaiseError("Unexpected Error");
                if (_appCredentialsManager != null)
                {
                    _appCredentialsManager.ClearCredentials();
                }
                CurrentLocalCredentials.Clear();
                _isOperationInProgress = false;
                _showLoginButtonOnThisScreen = true;
                UpdateUIControls();
            }
            catch (Exception e)
            {
                Debug.LogError($"[Auth0LoginManager] Login Failed (Unexpected Error): {e.Message}. Please try again.");
                if (flowId != _deviceFlowId) return;
                RaiseError("Unexpected Error");
                if (_appCredentialsManager != null)
                {
                    _appCredentialsManager.ClearCredentials();
                }
                CurrentLocalCredentials.Clear();
                _isOperationInProgress = false;
                _showLoginButtonOnThisScreen = true;
                UpdateUIControls();
            }
        }


        /// <summary>
        /// Confirm runs Logout and cancel closes the popup; nothing happens when the menu manager
        /// has no default popup.
        /// </summary>
        public void ShowLogOutConfirmationPopUp()
        {
            Popup popup = _menuManager.defaultPopup;
            if (popup != null)
            {
                popup.OpenWithLocalizedText(contentPopupLogoutTitle, contentPopupLogoutText, true);
                popup.onButtonConfirm += Logout;
                popup.onButtonCancel += popup.Close;
            }
        }

        [ContextMenu("Logout")]
        public void Logout()
        {
            LogoutInternal();
            onLogoutSuccess?.Invoke();
            SetLoginState(LoginState.stateLoggedOut);
        }

        /// <summary>
        /// Same as Logout but fires no onLogoutSuccess event.
        /// </summary>
        public void LogoutWithoutNotify()
        {
            LogoutInternal();
            SetLoginState(LoginState.stateLoggedOut);
        }

        /// <summary>
        /// Acts only from logged-in or error state and not during another operation; otherwise it
        /// returns without clearing anything.
        /// </summary>
        private void LogoutInternal()
        {
            if (_currentLoginState != LoginState.stateLoggedIn && _currentLoginState != LoginState.stateError)
            {
                return;
            }

            if (_isOperationInProgress)
            {
                return; // Don't log out if an operation is in progress
            }

            // Both UpdateUIControls calls run before credentials are cleared, so
            // IsUserAuthenticated still sees the old session in them.
            _isOperationInProgress = true;
            UpdateUIControls();
            _isOperationInProgress = false;
            _showLoginButtonOnThisScreen = true;
            UpdateUIControls();

            if (_appCredentialsManager != null) _appCredentialsManager.ClearCredentials();
            CurrentLocalCredentials.Clear();
            _authentication.Logout();

            // Opens the Auth0 logout endpoint in the browser to end the server session, with the
            // return URI escaped as a query value.
            Application.OpenURL("https://" + Auth0SettingsDomain + "/v2/logout?" +
                "client_id=" + ClientId +
                "&returnTo=" + Uri.EscapeDataString(appAuth0Settings.LogOutReturnToURI));
        }

        /// <summary>
        /// Can only show the login button, never hide it; a given showLoginButton value first
        /// replaces the stored flag.
        /// </summary>
        private void UpdateUIControls(bool? showLoginButton = null)
        {
            bool actualIsLoggedIn = IsUserAuthenticated;
            // Clicks stay allowed when idle, and also in error or logged-out state even while an
            // operation runs.
            bool canHandlePotentialClicks = !_isOperationInProgress || _currentLoginState == LoginState.stateError || _currentLoginState == LoginState.stateLoggedOut;

            // Update the state only if explicitly provided
            if (showLoginButton.HasValue)
            {
                _showLoginButtonOnThisScreen = showLoginButton.Value;
            }
            
            if (loginButton != null)
            {
                // Shows login only when unauthenticated, idle and allowed by the flag, and then
                // hides continue.
                bool showLogin = !actualIsLoggedIn && !_isOperationInProgress && _showLoginButtonOnThisScreen;
                if (showLogin)
                {
                    loginButton.gameObject.SetActive(true);
                    if (continueButton != null)
                    {
                        continueButton.gameObject.SetActive(false);
                    }
                    loginButton.interactable = canHandlePotentialClicks;
                }
            }
            
            // The last two cases together cover every idle case, so the URL and code survive only
            // while a flow runs and the user is not authenticated.
            if (actualIsLoggedIn || (_showLoginButtonOnThisScreen && !_isOperationInProgress) || (!_isOperationInProgress && !_showLoginButtonOnThisScreen))
            {
                loginURL = "";
                loginCode = "";
            }
        }

        /// <summary>
        /// Writes a multi-line log of user info; it handles the roles claim first as a JSON array,
        /// then as any enumerable, then as raw text, before listing every claim.
        /// </summary>
        private void LogUserInfo(UserInfo userInfo, string context)
        {
            if (userInfo == null)
            {
                Debug.LogWarning($"[Auth0LoginManager] UserInfo from '{context}' is null.");
                return;
            }
            StringBuilder sb = new StringBuilder($"[Auth0LoginManager] UserInfo received/loaded ({context}):\n");
            sb.AppendLine($"  UserId (sub): {userInfo.UserId ?? "N/A"}");
            sb.AppendLine($"  FullName: {userInfo.FullName ?? "N/A"}");
            sb.AppendLine($"  NickName: {userInfo.NickName ?? "N/A"}");
            sb.AppendLine($"  FirstName: {userInfo.FirstName ?? "N/A"}");
            sb.AppendLine($"  LastName: {userInfo.LastName ?? "N/A"}");
            sb.AppendLine($"  Email: {userInfo.Email ?? "N/A"}");
            sb.AppendLine($"  EmailVerified: {(userInfo.EmailVerified.HasValue ? userInfo.EmailVerified.Value.ToString() : "N/A")}");
            sb.AppendLine($"  Picture: {userInfo.Picture ?? "N/A"}");
            sb.AppendLine($"  Profile: {userInfo.Profile ?? "N/A"}");
            sb.AppendLine($"  Locale: {userInfo.Locale ?? "N/A"}");
            sb.AppendLine($"  PhoneNumber: {userInfo.PhoneNumber ?? "N/A"}");
            sb.AppendLine($"  UpdatedAt: {userInfo.UpdatedAt}");
            if (userInfo.AdditionalClaims != null && userInfo.AdditionalClaims.Count > 0)
            {
                sb.AppendLine("  Additional Claims:");
                if (userInfo.AdditionalClaims.TryGetValue("https://echoplatform.app/roles", out JToken rolesToken) &&
                    rolesToken is JArray rolesArray)
                {
                    sb.AppendLine("  Roles:");
                    foreach (JToken roleEntry in rolesArray) { sb.AppendLine($"    - {roleEntry.ToString()}"); }
                }
                else if (userInfo.AdditionalClaims.TryGetValue("https://echoplatform.app/roles", out JToken rolesToken2) && rolesToken2 is IEnumerable<object> rolesEnumerable)
                {
                    sb.AppendLine("  Roles:");
                    foreach (var roleObj in rolesEnumerable) { sb.AppendLine($"    - {roleObj}"); }
                }
                else if (userInfo.AdditionalClaims.ContainsKey("https://echoplatform.app/roles"))
                {
                    sb.AppendLine($"  Roles (raw): {userInfo.AdditionalClaims["https://echoplatform.app/roles"]}");
                }
                else { sb.AppendLine("  No roles found in Additional Claims."); }

                // Every claim, roles included, is listed again as key and value.
                foreach (var claim in userInfo.AdditionalClaims)
                {
                    sb.AppendLine($"    {claim.Key}: {claim.Value}");
                }
            }
            else { sb.AppendLine("  No Additional Claims."); }
            Debug.Log(sb.ToString());
        }

        /// <summary>
        /// Stores the state, blanks the status text outside initiation, then switches panels.
        /// </summary>
        public void SetLoginState(LoginState newState)
        {
            _currentLoginState = newState;
            
            if (_currentLoginState != LoginState.stateInitiation)
            {
                loginStatusText.text = "";
            }

            // Coroutines cannot run on an inactive object, so panels are switched at once in that
            // case; quick repeated calls all show the latest state after the delay.
            if (this.gameObject.activeInHierarchy)
            {
                // Small delay to allow the disabling of panels before we attempt to enable the next one.
                StartCoroutine(UpdateUIForStateWithDelay());
            }
            else
            {
                UpdateUIForState();
            }
        }

        /// <summary>
        /// WaitForSeconds uses scaled time, and UpdateUIForState reads the state as it is once the
        /// wait ends.
        /// </summary>
        private IEnumerator UpdateUIForStateWithDelay()
        {
            yield return new WaitForSeconds(0.2f);
            UpdateUIForState();
            yield return null;
        }

        /// <summary>
        /// Activates the panel whose key matches the current state and deactivates the rest; null
        /// panels are skipped.
        /// </summary>
        private void UpdateUIForState()
        {
            foreach (var panel in _panels)
            {
                if (panel.Value != null)
                {
                    panel.Value.SetActive(panel.Key == _currentLoginState);
                }
            }
        }

         /// <summary>
         /// Only "No Organization" gets the user-configuration message; every other string gets the
         /// unexpected-error text.
         /// </summary>
         private void RaiseError(string error)
        {
            switch (error)
            {
                case "No Organization":
                    SetLocalizedSomethingWentWrongText(errorUserConfiguration);
                    break;
                case "Unexpected Error":
                    SetLocalizedSomethingWentWrongText(errorUnexpected);
                    break;
                default :
                    SetLocalizedSomethingWentWrongText(errorUnexpected);
                    break;
            }
            onError.Invoke();
        }

        /// <summary>
        /// The text is set only when the async lookup completes, so it can appear after onError has
        /// already fired.
        /// </summary>
        private void SetLocalizedSomethingWentWrongText(LocalizedString localizedString)
        {
            var loadingOperaion = localizedString.GetLocalizedStringAsync();

            loadingOperaion.Completed += (opereration) =>
            {
                SomethingWentWrong.text = opereration.Result;
            };
        }

        /// <summary>
        /// Logs out only in the EXPLORE app type with an authenticated user, and Logout also fires
        /// onLogoutSuccess.
        /// </summary>
        private void OnUserInactivityDetected()
        {
            if (EchoApp.GetAppType() == EchoAppType.EXPLORE && EchoExplore.authentication.HasAuthenticatedUser)
            {
                Logout(); 
            }
        }

        /// <summary>
        /// Clearing the guard lets a new flow start while the old one still waits; its higher id
        /// makes the old flow's tokens be dropped.
        /// </summary>
        public async void RefreshLoginCode()
        {
            _isOperationInProgress = false;
            await AttemptDeviceLogin();
        }
    }
}
