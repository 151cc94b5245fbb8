/*
 * Runs the Explore app's lifecycle. It picks desktop or VR presentation, caches the app's
 * subsystems as static properties, and turns network, authentication and scenario-player events
 * into one ExploreState value. Each change to that value is broadcast through ExploreStateChanged.
 * It also loads and unloads the additive scenes in order: the default or organization lobby first,
 * then the preloader scene, then the interactable and model scenario scenes. The scenario scene
 * instances and the Providers child are kept in static fields. Data-provider components are added
 * to or removed from that child according to the current UserType and SessionType.
 */
using System;
using Echo.Networking;
using Echo.Platform.Systems;
using Echo.Scenario;
using Echo.VoiceChat;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.AddressableAssets.ResourceLocators;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.ResourceManagement.ResourceProviders;
using UnityEngine.SceneManagement;
using UnityEngine.XR.Management;

namespace Echo
{
    public class EchoExplore : EchoApp
    {
        public const string PRODUCT_NAME = "Echo Explore";
        /// <summary>
        /// Name of the additive preloader scene. It is loaded by LoadPreScene and removed when the
        /// scenario scenes finish loading or the room is left.
        /// </summary>
        public const string PRE_SCENE_NAME = "ScenarioPreloader";
        public const string SCENE_NAME = "EchoExplore";
        /// <summary>
        /// Tag that PlayerProxyList searches for when it rebuilds its list of player proxies.
        /// </summary>
        public const string PLAYER_TAG = "Player";

        [Header("Presentation Modes")]
        [SerializeField]
        private ExploreMode exploreMode;

        [SerializeField]
        private GameObject[] exploreModeObjects;

        [SerializeField]
        [Range(0, 4)]
        private static int _foveatedRenderingLevel = 3;

        /// <summary>
        /// The Providers child, found in Awake. Scenario data provider components are added to and
        /// destroyed on this object.
        /// </summary>
        private static GameObject _providerGameObject;
        /// <summary>
        /// Set in OnScenarioScenesLoaded, handed to the unload operation, and reset to default once
        /// that unload completes.
        /// </summary>
        private static SceneInstance _interactableSceneInstance;
        private static SceneInstance _modelSceneInstance;
        /// <summary>
        /// Assigned when the addressable organization lobby finishes loading. It is used both to
        /// unload that lobby and to check whether it is loaded.
        /// </summary>
        private static SceneInstance _organizationLobbySceneInstance;

        /// <summary>
        /// These static system references are assigned in Awake and stay null until that runs.
        /// </summary>
        public static ConnectionSystem connection { get; private set; }
        public static ExploreMultiplayerSystem multiplayer { get; private set; }
        public static ContentSystem content { get; private set; }
        public static ColorPresetSystem colorPresets { get; private set; }
        public static VoiceChatSystem voice { get; private set; }
        public static ImageFileSystem images { get; private set; }
        public static VideoFileSystem videos { get; private set; }
        public static CacheSystem caching { get; private set; }
        public static ScreenSystem screen { get; private set; }
        public static LocalizationSystem localization { get; private set; }
        public static AISystem ai { get; private set; }
        public static ExploreAIChatSystem aiChat { get; private set; }
        public static AnalyticsSystem analytics { get; private set; }
        public static AddressableContentSystem addressables { get; private set; }
        public static LicenseSystem licensing { get; private set; }
        public static AuthenticationSystem authentication { get; private set; }
        public static ScenarioSystem scenario { get; private set; }
        public static ModelSystem models { get; private set; }
        public static InteractableSystem interactables { get; private set; }
        public static Echo.Scenario.ScenarioPlayer scenarioPlaying { get; private set; }
        public static bool IsExploreApplication { get; private set; }
        public static bool InitializedExploreMode { get; private set; }

        public static bool HasLoadedOrIsLoadingScenarioScenes
        {
            // Relies on the declaration order of ExploreState: every state declared at or after
            // LOADING_SCENARIO counts as loaded or loading.
            get { return CurrentState >= ExploreState.LOADING_SCENARIO; }
        }

        public static bool UsesOrganizationLobby
        {
            // Guests and team sessions follow what the multiplayer room allows. A registered
            // individual session asks ContentSystem about the organization. Any other combination
            // gets the default lobby.
            get
            {
                switch (UserType)
                {
                    case ExploreUserType.GUEST:
                        return multiplayer.CanUseOrganizationLobby;
                    case ExploreUserType.REGISTERED:
                        switch (SessionType)
                        {
                            case ExploreSessionType.INDIVIDUAL:
                                return ContentSystem.CheckIfOrganizationUsesLobby();
                            case ExploreSessionType.TEAM:
                                return multiplayer.CanUseOrganizationLobby;
                            default:
                                return false;
                        }
                    default:
                        return false;
                }
            }
        }

        /// <summary>
        /// CurrentState represents lifecycle of a combination of <see cref="ExploreUserType"/> and <see cref="ExploreSessionType"/>.
        /// </summary>
        public static ExploreState CurrentState { get; private set; }
        public static ExploreMode CurrentExploreMode
        {
            get
            {
                // Falls back to Desktop, with a warning, when the app instance is some other
                // EchoApp.
                if (Instance is not EchoExplore explore)
                {
                    Debug.LogWarning($"Tried getting explore mode from non-explore instance: {Instance}");
                    return ExploreMode.Desktop;
                }

                return explore.exploreMode;
            }
        }

        public static UserInOrganization CurrentUser
        {
            get
            {
                // With no user type set, this still returns the authenticated user if there is
                // one. A guest gets a Guest user built from the room's shared file info, or null
                // when that info is invalid.
                switch (UserType)
                {
                    case ExploreUserType.NONE:
                        return authentication.HasAuthenticatedUser ? authentication.currentUser : null;
                    case ExploreUserType.GUEST:
                        if (!multiplayer.SharedFileInfo.IsValid()) return null;
                        return UserInOrganization.Guest().SetProperties(multiplayer.SharedFileInfo);
                    case ExploreUserType.REGISTERED:
                        return authentication.currentUser;
                    default:
                        return null;
                }
            }
        }
        /// <summary>
        /// <see cref="ExploreUserType"/> represents who is interacting with the Explore app. Is the user logged in or not and if not free form session or guided one.
        /// </summary>
        public static ExploreUserType UserType { get; private set; }
        public static ExploreSessionType SessionType { get; private set; }

        public static event Action<ExploreState> ExploreStateChanged;
        public static event Action<ExploreUserType> UserTypeChanged;

        public static PlayerProxyList players { get; private set; }

        protected override EchoAppType AppType => EchoAppType.EXPLORE;

        /// <summary>
        /// In a team session, AI availability and subscription tier come from the shared room
        /// values instead of the local account.
        /// </summary>
        protected override bool GetCanUseAIFeatures() => SessionType == ExploreSessionType.TEAM ? multiplayer.CanUseAI : base.GetCanUseAIFeatures();

        protected override Shared.SubscriptionTier GetAppSubscriptionTier() =>
            SessionType == ExploreSessionType.TEAM ? multiplayer.SharedSubscriptionTier : base.GetAppSubscriptionTier();

        protected override string GetSessionId() => multiplayer.SessionId;

        protected override bool IsInSharedSession() => SessionType == ExploreSessionType.TEAM;

        protected override bool IsPlayingSharedScenario() => SessionType == ExploreSessionType.TEAM && CurrentState == ExploreState.PLAYING_SCENARIO;

        /// <summary>
        /// Every system is resolved from this GameObject or its children, so the static accessors
        /// only work after this Awake has run.
        /// </summary>
        protected override void Awake()
        {
            base.Awake();

            connection = GetComponent<ConnectionSystem>();
            content = GetComponent<ContentSystem>();
            caching = GetComponent<CacheSystem>();
            screen = GetComponent<ScreenSystem>();
            localization = GetComponent<LocalizationSystem>();
            analytics = GetComponent<AnalyticsSystem>();
            addressables = GetComponentInChildren<AddressableContentSystem>();
            licensing = GetComponent<LicenseSystem>();
            scenario = GetComponent<ScenarioSystem>();
            models = GetComponent<ModelSystem>();
            interactables = GetComponent<InteractableSystem>();

            authentication = GetComponent<AuthenticationSystem>();
            // Login and logout switch UserType between REGISTERED and NONE.
            authentication.OnAuthSuccess += OnAuthenticatedSuccessfully;
            authentication.LoggedOut += OnLoggedOut;

            multiplayer = GetComponent<ExploreMultiplayerSystem>();
            // Room events drive the guide-session states handled in the methods further down.
            multiplayer.JoinedRoom += OnJoinedRoom;
            multiplayer.LeftRoom += OnLeftRoom;
            multiplayer.GuideLeftRoom += OnGuideLeftRoom;
            multiplayer.ConnectedToMaster += OnConnectedToMaster;
            multiplayer.LobbySceneLoadEvent += OnLobbySceneLoadEvent;
            multiplayer.ScenarioStateChangeRequested += OnScenarioStateChangeRequested;

            colorPresets = GetComponent<ColorPresetSystem>();

            voice = GetComponentInChildren<VoiceChatSystem>();
            images = GetComponentInChildren<ImageFileSystem>();
            videos = GetComponentInChildren<VideoFileSystem>();

            scenarioPlaying = GetComponentInChildren<ScenarioPlayer>();
            scenarioPlaying.ScenarioStateChanged += OnScenarioPlayerStateChanged;

            ai = GetComponentInChildren<AISystem>();
            aiChat = GetComponentInChildren<ExploreAIChatSystem>();

            // Requires a child named "Providers". Without one, Find returns null and the
            // .gameObject access throws.
            _providerGameObject = transform.Find("Providers").gameObject;

            players = new PlayerProxyList();

            UserType = ExploreUserType.NONE;
            SessionType = ExploreSessionType.NONE;

            // Runs after every system is cached, so ExploreMode is decided before Start loads the
            // lobby.
            InitializeExploreMode(exploreMode);

            IsExploreApplication = true;
        }

        private void OnEnable()
        {
            ExploreStateChanged += LogStateChange;
        }

        private void OnDisable()
        {
            ExploreStateChanged -= LogStateChange;
            // Shuts down XR whenever this component is disabled, not only when the app quits.
            DeinitializeXR();
        }

        protected override void Start()
        {
            base.Start();
            SetCurrentState(ExploreState.STARTING);
            // STARTING is broadcast first, then the default lobby loads, which moves the state to
            // LOADING_LOBBY and then LOADED_LOBBY.
            LoadDefaultLobbyScene();

            Debug.Log("[Explore] Starting");
        }

        private void OnApplicationQuit()
        {
            DeinitializeXR();
        }

        private void InitializeExploreMode(ExploreMode mode)
        {
            // The incoming mode is replaced. "-desktop" on the command line selects Desktop and
            // anything else selects VR, so the serialized exploreMode never decides the result.
            bool settingNotFound = true;

            if (HasCommandLineArgument("-desktop"))
            {
                Debug.Log("Explore started in Desktop mode");
                mode = ExploreMode.Desktop;

                settingNotFound = false;
            }

            if (settingNotFound)
            {
                Debug.Log("Explore started in VR mode");
                mode = ExploreMode.VR;
            }

            exploreMode = mode;

            switch (mode)
            {
                case ExploreMode.Desktop:
                    // Only one rig is active at a time. Desktop also stops any XR loader that is
                    // already running.
                    exploreModeObjects[0].SetActive(true);
                    exploreModeObjects[1].SetActive(false);
                    DeinitializeXR();
                    break;
                case ExploreMode.VR:
                    exploreModeObjects[0].SetActive(false);
                    exploreModeObjects[1].SetActive(true);
                    // XR startup has to be a coroutine because InitializeLoader is yielded on
                    // across frames.
                    StartCoroutine(InitializeXR());
                    break;
            }

            InitializedExploreMode = true;
        }

        private System.Collections.IEnumerator InitializeXR()
        {
            // Quits quietly when no XR settings or manager are configured, and the app continues
            // without VR.
            if (XRGeneralSettings.Instance == null || XRGeneralSettings.Instance.Manager == null)
                yield break;

            yield return XRGeneralSettings.Instance.Manager.InitializeLoader();

            if (XRGeneralSettings.Instance.Manager.activeLoader == null)
            {
                Debug.LogError("Initializing XR Failed. Check Editor or Player log for details.");
                yield break;
            }

            Debug.Log("Starting VR...");

            XRGeneralSettings.Instance.Manager.StartSubsystems();

            // Waits one frame after the subsystems start before changing the display refresh rate.
            yield return null;    

            // Both branches set fixedDeltaTime to 1/90 ≈ 0.0111 s, so physics steps run at the 90
            // Hz requested from the headset.
            if (Unity.XR.Oculus.Performance.TrySetDisplayRefreshRate(90))
            {
                float refreshRate = 90;

                Debug.Log($"Found refresh rate: {refreshRate}, setting fixedDeltaTime to {1.0f / refreshRate}");

                Time.fixedDeltaTime = 1.0f / refreshRate;
            }
            else
            {
                float refreshRate = 90;
                Debug.Log($"Couldn't find refresh rate: {refreshRate}. setting fixedDeltaTime to {1.0f / refreshRate}");

                Time.fixedDeltaTime = 1.0f / refreshRate;
            }

            Debug.LogWarning("Foveated rendering is not supported on this platform.");
        }

        private static void DeinitializeXR()
        {
            if (XRGeneralSettings.Instance == null || XRGeneralSettings.Instance.Manager == null)
                return;

            // Stopping and deinitializing happen only when a loader is active, so calling this
            // twice (on disable and again on quit) does nothing the second time.
            if (XRGeneralSettings.Instance.Manager.activeLoader != null)
            {
                XRGeneralSettings.Instance.Manager.StopSubsystems();
                XRGeneralSettings.Instance.Manager.DeinitializeLoader();
            }
        }

        private void OnJoinedRoom()
        {
            // Joining a guide's room means waiting for the guide to pick a scenario. Leaving it,
            // or connecting to the master server, means waiting for a guide again.
            SetCurrentState(ExploreState.WAITING_FOR_SCENARIO);
        }

        private void OnLeftRoom()
        {
            SetCurrentState(ExploreState.WAITING_FOR_CONNECTION_WITH_GUIDE);
        }

        private void OnGuideLeftRoom()
        {
            // This state lets listeners tell the guide leaving apart from the local user leaving.
            SetCurrentState(ExploreState.LEAVING_GUIDE_SESSION);
        }

        private void OnConnectedToMaster()
        {
            SetCurrentState(ExploreState.WAITING_FOR_CONNECTION_WITH_GUIDE);
        }

        private void OnLobbySceneLoadEvent(LobbySceneLoadType loadType)
        {
            if (loadType == LobbySceneLoadType.RELOADED)
            {
                OnReloadedLobbyScene();
            }
        }

        private void OnReloadedLobbyScene()
        {
            // The proxy list is cleared because the reloaded lobby holds new player objects that
            // the next refresh will find.
            players.Reset();
            SetCurrentState(ExploreState.WAITING_FOR_SCENARIO);
        }

        private void OnScenarioPlayerStateChanged(ScenarioState scenarioState)
        {
            // Only individual sessions take their state from the local ScenarioPlayer. Team
            // sessions are driven by OnScenarioStateChangeRequested.
            if (SessionType != ExploreSessionType.INDIVIDUAL)
            {
                Debug.LogWarning($"Received scenario state change while not in an individual session: {scenarioState}");
                return;
            }

            switch (scenarioState)
            {
                case ScenarioState.STARTED:
                    // Interaction is switched on before PLAYING_SCENARIO is announced and switched
                    // off after PAUSED or STOPPED is announced. Listeners therefore always see
                    // interaction enabled while the state is a playing one.
                    EnableInteraction(true);
                    SetCurrentState(ExploreState.PLAYING_SCENARIO);
                    break;
                case ScenarioState.PAUSED:
                    SetCurrentState(ExploreState.PAUSED_SCENARIO);
                    EnableInteraction(false);
                    break;
                case ScenarioState.CONTINUED:
                    EnableInteraction(true);
                    SetCurrentState(ExploreState.CONTINUED_SCENARIO);
                    // Listeners receive CONTINUED_SCENARIO, but CurrentState then silently becomes
                    // PLAYING_SCENARIO. No second event fires, and later checks such as
                    // IsPlayingSharedScenario see PLAYING_SCENARIO.
                    SetCurrentState(ExploreState.PLAYING_SCENARIO, false);
                    break;
                case ScenarioState.STOPPED:
                    SetCurrentState(ExploreState.STOPPED_SCENARIO);
                    EnableInteraction(false);
                    break;
                case ScenarioState.RELOADED:
                    // A reload only disables interaction and leaves CurrentState unchanged.
                    EnableInteraction(false);
                    break;
            }
        }

        private void OnScenarioStateChangeRequested(ScenarioStateChangeRequest stateChange)
        {
            // This mirrors OnScenarioPlayerStateChanged for team sessions and for a NONE session
            // type, with the same ordering of interaction toggles and state events.
            if (SessionType == ExploreSessionType.INDIVIDUAL)
            {
                Debug.LogWarning($"Received scenario state change request in individual session: {stateChange}");
                return;
            }

            switch (stateChange)
            {
                case ScenarioStateChangeRequest.SCENARIO_STARTED:
                    EnableInteraction(true);
                    SetCurrentState(ExploreState.PLAYING_SCENARIO);
                    break;
                case ScenarioStateChangeRequest.SCENARIO_PAUSED:
                    SetCurrentState(ExploreState.PAUSED_SCENARIO);
                    EnableInteraction(false);
                    break;
                case ScenarioStateChangeRequest.SCENARIO_STOPPED:
                    SetCurrentState(ExploreState.STOPPED_SCENARIO);
                    EnableInteraction(false);
                    break;
                case ScenarioStateChangeRequest.SCENARIO_CONTINUED:
                    EnableInteraction(true);
                    SetCurrentState(ExploreState.CONTINUED_SCENARIO);
                    SetCurrentState(ExploreState.PLAYING_SCENARIO, false);
                    break;
                case ScenarioStateChangeRequest.SCENARIO_RELOADED:
                    EnableInteraction(false);
                    break;
            }
        }

        private void OnAuthenticatedSuccessfully(string username)
        {
            SetUserType(ExploreUserType.REGISTERED);
        }

        private void OnLoggedOut()
        {
            SetUserType(ExploreUserType.NONE);
        }

        public static void SetUserType(ExploreUserType type)
        {
            // Repeating the same type is ignored, so UserTypeChanged fires only on an actual
            // change.
            if (type == UserType)
            {
                return;
            }

            UserType = type;
            UserTypeChanged?.Invoke(type);
        }

        public static void SetSessionType(ExploreSessionType type)
        {
            // Going to one session type destroys any leftover provider of the other type. Destroy
            // is deferred, so the component is removed at the end of the frame.
            if (type == ExploreSessionType.TEAM && _providerGameObject.TryGetComponent(out StandaloneScenarioDataProvider standaloneProvider))
            {
                Destroy(standaloneProvider);
            }

            if (type == ExploreSessionType.INDIVIDUAL && _providerGameObject.TryGetComponent(out NetworkScenarioDataProvider networkProvider))
            {
                Destroy(networkProvider);
            }

            SessionType = type;
        }

        public static void MoveGameObjectToScene(GameObject gameObject)
        {
            // Moves the object into the main Explore scene, so it survives lobby and scenario
            // scenes being unloaded.
            Scene scene = SceneManager.GetSceneByName(SCENE_NAME);
            SceneManager.MoveGameObjectToScene(gameObject, scene);
        }

        public static AsyncOperation LoadPreScene()
        {
            AsyncOperation operation = SceneManager.LoadSceneAsync(PRE_SCENE_NAME, LoadSceneMode.Additive);
            return operation;
        }

        public static AsyncOperation UnloadPreScene()
        {
            Scene scene = SceneManager.GetSceneByName(PRE_SCENE_NAME);

            // Returns null when the preloader is not loaded. Yielding that null in a coroutine
            // only waits one frame.
            if (!scene.isLoaded)
            {
                return null;
            }

            AsyncOperation operation = SceneManager.UnloadSceneAsync(PRE_SCENE_NAME);
            return operation;
        }

        public static ScenarioPreparationOperation PrepareScenarioForTeamSession()
        {
            // A team session prepares through the same path as an individual one, but uses the
            // load info shared by the room.
            return PrepareScenarioForIndividualSession(multiplayer.SharedScenarioLoadInfo);
        }

        public static ScenarioPreparationOperation PrepareScenarioForIndividualSession(ScenarioLoadInfo loadInfo)
        {
            // PREPARING_SCENARIO is broadcast before the operation exists. OnScenarioPrepared then
            // moves the state to PREPARED_SCENARIO when the operation completes.
            SetCurrentState(ExploreState.PREPARING_SCENARIO);
            ScenarioPreparationOperation operation = new ScenarioPreparationOperation(loadInfo);
            operation.OnComplete += OnScenarioPrepared;
            return operation;
        }

        public static ScenarioSceneLoadOperation LoadScenarioForOrganization(ScenarioLoadInfo loadInfo)
        {
            // Success and failure callbacks are attached before the operation is returned, so the
            // caller only has to run it.
            SetCurrentState(ExploreState.LOADING_SCENARIO);
            ScenarioSceneLoadOperation operation = new ScenarioSceneLoadOperation(loadInfo);
            operation.OnComplete += OnScenarioScenesLoaded;
            operation.OnFailure += OnScenarioSceneLoadFailed;
            return operation;
        }

        public static ScenarioSceneUnloadOperation UnloadScenarioScenes()
        {
            SetCurrentState(ExploreState.UNLOADING_SCENARIO);
            // Unloads whichever instances were stored by OnScenarioScenesLoaded. Default instances
            // are passed if nothing has loaded.
            ScenarioSceneUnloadOperation operation = new ScenarioSceneUnloadOperation(_interactableSceneInstance, _modelSceneInstance);
            operation.OnComplete += OnComplete;
            return operation;

            void OnComplete()
            {
                // After the scenes are gone, the session's providers are removed and the stored
                // instances are cleared, so a later unload does not reuse them.
                DisableProviders();
                _interactableSceneInstance = default;
                _modelSceneInstance = default;
            }
        }

        public static void ResetScenesAfterLeavingRoom()
        {
            // Relies on ExploreState order: the preloader is considered present from
            // PREPARING_SCENARIO through LOADED_SCENARIO.
            if (CurrentState is >= ExploreState.PREPARING_SCENARIO and <= ExploreState.LOADED_SCENARIO)
            {
                UnloadPreScene();
            }

            if (HasLoadedOrIsLoadingScenarioScenes)
            {
                UnloadScenarioScenes();
            }

            // The organization lobby is unloaded only when the room allowed it and it is actually
            // loaded. The default lobby is then loaded, unless it already is.
            if (multiplayer.CanUseOrganizationLobby && GetIsOrganizationLobbySceneLoaded())
            {
                UnloadOrganizationLobbyScene();
            }

            LoadDefaultLobbyScene();
        }

        public static void LoadDefaultLobbyScene(Action callback = null)
        {
            Instance.StartCoroutine(LoadDefaultLobbySceneRoutine(callback));
        }

        public static void LoadOrganizationLobbyScene(Action callback = null)
        {
            Instance.StartCoroutine(LoadOrganizationLobbySceneRoutine(callback));
        }

        public static bool GetIsOrganizationLobbySceneLoaded()
        {
            // Looks the scene up again by the stored instance's name, so the result reflects what
            // SceneManager currently has loaded.
            Scene scene = _organizationLobbySceneInstance.Scene;
            scene = SceneManager.GetSceneByName(scene.name);
            return scene.isLoaded;
        }

        public static AsyncOperationHandle<SceneInstance> UnloadOrganizationLobbyScene()
        {
            return Addressables.UnloadSceneAsync(_organizationLobbySceneInstance, true);
        }

        public static AsyncOperation UnloadDefaultLobbyScene()
        {
            return SceneManager.UnloadSceneAsync(DEFAULT_LOBBY_SCENE_NAME);
        }

        public static Coroutine ReplaceDefaultLobbyWithOrganizationLobby(Action callback = null)
        {
            return Instance.StartCoroutine(ReplaceDefaultLobbyWithOrganizationLobbyRoutine(callback));
        }

        private static System.Collections.IEnumerator ReplaceDefaultLobbyWithOrganizationLobbyRoutine(Action callback)
        {
            // Waits for the default lobby to finish unloading before loading the organization
            // lobby. The callback runs only after both steps.
            yield return UnloadDefaultLobbyScene();
            yield return LoadOrganizationLobbySceneRoutine(null);
            callback?.Invoke();
        }

        private static System.Collections.IEnumerator LoadDefaultLobbySceneRoutine(Action callback)
        {
            // Does nothing when the default lobby is already loaded. In that case neither the
            // state change nor the callback happens.
            if (SceneManager.GetSceneByName(DEFAULT_LOBBY_SCENE_NAME).isLoaded)
            {
                yield break;
            }

            SetCurrentState(ExploreState.LOADING_LOBBY);
            yield return SceneManager.LoadSceneAsync(DEFAULT_LOBBY_SCENE_NAME, LoadSceneMode.Additive);
            // Making the lobby the active scene puts objects spawned afterwards into it, so they
            // are removed when the lobby unloads.
            SceneManager.SetActiveScene(SceneManager.GetSceneByName(DEFAULT_LOBBY_SCENE_NAME));
            SetCurrentState(ExploreState.LOADED_LOBBY);

            callback?.Invoke();
        }

        private static System.Collections.IEnumerator LoadOrganizationLobbySceneRoutine(Action callback)
        {
            SetCurrentState(ExploreState.LOADING_LOBBY);

            // The organization lobby is loaded by this addressable key, not by a scene name.
            string sceneName = "lobby";
            AsyncOperationHandle<SceneInstance> operation = Addressables.LoadSceneAsync(sceneName, LoadSceneMode.Additive);
            yield return operation;

            SceneInstance sceneInstance = operation.Result;
            _organizationLobbySceneInstance = sceneInstance;
            SceneManager.SetActiveScene(sceneInstance.Scene);
            SetCurrentState(ExploreState.LOADED_LOBBY);
            callback?.Invoke();
        }

        private static void OnScenarioPrepared()
        {
            SetCurrentState(ExploreState.PREPARED_SCENARIO);

            if (SessionType == ExploreSessionType.TEAM)
            {
                // In a team session the network is told that this client finished preparing.
                EchoNetwork.RaiseCompletedScenarioPreparationProcessForExplore();
            }
        }

        private static void OnScenarioScenesLoaded(SceneInstance interactableSceneInstance, SceneInstance modelSceneInstance)
        {
            // These instances are kept for UnloadScenarioScenes.
            _interactableSceneInstance = interactableSceneInstance;
            _modelSceneInstance = modelSceneInstance;

            ScenarioSceneUtility.CleanRootGameObjectsFromCameras(modelSceneInstance.Scene);
            // The model scene becomes the active scene, so newly created objects land there.
            SceneManager.SetActiveScene(modelSceneInstance.Scene);

            EnableProviders();
            // Providers are ready, but interaction stays off until the scenario is started.
            EnableInteraction(false);

            SetCurrentState(ExploreState.LOADED_SCENARIO);
            // LOADED_SCENARIO is broadcast first, and then the lobby and preloader are cleaned up
            // over the following frames.
            Instance.StartCoroutine(OnScenarioScenesLoadedRoutine());
        }

        private static void OnScenarioSceneLoadFailed(SceneInstance interactableSceneInstance, SceneInstance modelSceneInstance)
        {
            // Only the scenes that loaded successfully are unloaded. Each one is checked on its
            // own.
            if (interactableSceneInstance.Scene.IsValid())
            {
                Addressables.UnloadSceneAsync(interactableSceneInstance, true);
            }

            if (modelSceneInstance.Scene.IsValid())
            {
                Addressables.UnloadSceneAsync(modelSceneInstance, true);
            }

            switch (SessionType)
            {
                case ExploreSessionType.INDIVIDUAL:
                    // The state goes back silently, so no ExploreStateChanged event reports the
                    // failure. For other session types the state stays LOADING_SCENARIO.
                    SetCurrentState(ExploreState.LOADED_LOBBY, false);
                    break;
                case ExploreSessionType.TEAM:
                    SetCurrentState(ExploreState.WAITING_FOR_SCENARIO, false);
                    break;
            }
        }

        private static System.Collections.IEnumerator OnScenarioScenesLoadedRoutine()
        {
            switch (SessionType)
            {
                case ExploreSessionType.INDIVIDUAL:
                    yield return OnScenarioScenesLoadedForIndividualSessionRoutine();
                    break;
                case ExploreSessionType.TEAM:
                    yield return OnScenarioScenesLoadedForTeamSessionRoutine();
                    break;
            }
        }

        private static System.Collections.IEnumerator OnScenarioScenesLoadedForTeamSessionRoutine()
        {
            // A team session removes whichever lobby it used and then the preloader. Only after
            // that does it tell the network that the scenario loaded.
            if (UsesOrganizationLobby)
            {
                yield return UnloadOrganizationLobbyScene();
            }
            else
            {
                yield return UnloadDefaultLobbyScene();
            }

            yield return UnloadPreScene();
            EchoNetwork.RaiseScenarioLoadedForExplore();
        }

        private static System.Collections.IEnumerator OnScenarioScenesLoadedForIndividualSessionRoutine()
        {
            // An individual session always removes the default lobby here and does not unload the
            // preloader.
            yield return UnloadDefaultLobbyScene();

            // Any existing standalone provider is destroyed, including one just added by
            // EnableProviders. A new provider is then attached and bound to the scenario player.
            if (_providerGameObject.TryGetComponent(out StandaloneScenarioDataProvider standaloneProvider))
            {
                Destroy(standaloneProvider);
            }

            standaloneProvider = _providerGameObject.gameObject.AddComponent<StandaloneScenarioDataProvider>();
            standaloneProvider.Initialize(scenarioPlaying);

            // Placing the player happens last, once the scenario scenes are the only content
            // scenes.
            PlayerSpawnSystem.MoveLocalPlayerToSpawnPointIfPossible();
        }

        private static void SetCurrentState(ExploreState newState, bool invokeEvent = true)
        {
            // Passing false updates the state without notifying listeners, as with the CONTINUED
            // and load-failure transitions.
            CurrentState = newState;
            if (invokeEvent)
            {
                ExploreStateChanged?.Invoke(newState);
            }
        }

        #region Providers

        private static void EnableProviders()
        {
            // A registered individual session gets a standalone provider and starts analytics for
            // the logged-in user. A team session gets a network provider. Any other combination
            // gets neither.
            if (UserType == ExploreUserType.REGISTERED && SessionType == ExploreSessionType.INDIVIDUAL)
            {
                _providerGameObject.AddComponent<StandaloneScenarioDataProvider>();
                analytics.Initialize(authentication.currentUser);
            }

            if (SessionType == ExploreSessionType.TEAM)
            {
                _providerGameObject.AddComponent<NetworkScenarioDataProvider>();
            }
        }

        private static void DisableProviders()
        {
            // Uses the same conditions as EnableProviders, so removal matches what was added,
            // provided UserType and SessionType have not changed in between.
            if (UserType == ExploreUserType.REGISTERED && SessionType == ExploreSessionType.INDIVIDUAL)
            {
                Destroy(_providerGameObject.GetComponent(typeof(StandaloneScenarioDataProvider)));
                analytics.DeInitialize();
            }

            if (SessionType == ExploreSessionType.TEAM)
            {
                Destroy(_providerGameObject.GetComponent(typeof(NetworkScenarioDataProvider)));
            }
        }

        #endregion

        private static void LogStateChange(ExploreState state)
        {
            Debug.Log($"[Explore] {state}");
        }
    }
}
