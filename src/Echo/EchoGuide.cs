/*
 * Bootstraps the Guide app: Awake gathers the subsystems on this object and its children into
 * static properties, so other code reaches them through the class, and must run before those are
 * read. It also drives scene flow between a lobby and a scenario. The lobby loads additively,
 * either as the organization's addressable lobby or the default one. UsesOrganizationLobbyScene
 * chooses which, and is set once addressable content has loaded. LoadScenarioForOrganization
 * returns an operation whose completion stores the scenario scene instances, activates the model
 * scene and unloads the lobby. ReturnToLobbyScene and EndSession unload the scenario, and scenario
 * state changes switch interaction on or off.
 */
using Echo.Networking;
using Echo.Platform.Systems;
using Echo.Scenario;
using Echo.Shared;
using Echo.VoiceChat;
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.ResourceManagement.ResourceProviders;
using UnityEngine.SceneManagement;
using Utilities.Extensions;

namespace Echo
{
    public class EchoGuide : EchoApp
    {
        public const string PRODUCT_NAME = "Echo Guide";

        public const string SCENE_NAME = "EchoGuide";

        public static ConnectionSystem connection { get; private set; }
        public static AuthenticationSystem authentication { get; private set; }
        public static LicenseSystem licensing { get; private set; }

        public static ContentSystem content { get; private set; }
        public static CacheSystem caching { get; private set; }
        public static ModelSystem models { get; private set; }
        public static ScenarioSystem scenario { get; private set; }
        public static InteractableSystem interactables { get; private set; }
        public static ImageFileSystem images { get; private set; }
        public static VideoFileSystem videos { get; private set; }
        public static GuideMultiplayerSystem multiplayer { get; private set; }
        public static SpectatorSystem spectating { get; private set; }
        public static ScenarioPlayer scenarioPlaying { get; private set; }
        public static ScenarioNetworkPlayer scenarioNetwork { get; private set; }
        public static ColorPresetSystem colorPresets { get; private set; }
        public static LogSystem logging { get; private set; }
        public static VoiceChatSystem voice { get; private set; }
        public static AddressableContentSystem addressables { get; private set; }
        public static ScreenSystem screen { get; private set; }
        public static AISystem ai { get; private set; }
        public static AnalyticsSystem analytics {get; private set; }

        public static event Action LoadingScenario;
        public static event Action<ScenarioData> PreparingScenario;
        public static event Action ReturningToLobby;
        public static event Action ReturnedToLobby;
        public static event Action LoadedScenarioScenes;

        public static bool HasLoadedScenarioScenes { get; private set; }
        public static bool IsLoadingScenarioScenes { get; private set; }
        public static bool HasLoadedLobbyScene { get; private set; }
        public static bool UsesOrganizationLobbyScene { get; private set; }

        /// <summary>
        /// Scenario and addressable lobby scenes are kept as instances because Addressables unloads
        /// them by instance, not by name.
        /// </summary>
        private static SceneInstance _interactableSceneInstance;
        private static SceneInstance _modelSceneInstance;
        private static SceneInstance _organizationLobbySceneInstance;

        /// <summary>
        /// Created fresh in Awake, and cleared when returning to the lobby.
        /// </summary>
        public static PlayerProxyList players;

        /// <summary>
        /// Set to true in Awake and never reset, so it stays true for the rest of the run.
        /// </summary>
        public static bool IsGuideApplication = false;

        protected override EchoAppType AppType => EchoAppType.GUIDE;

        /// <summary>
        /// Reads multiplayer, so it gives a null reference before Awake has assigned it.
        /// </summary>
        protected override string GetSessionId() => multiplayer.SessionId;

        protected override bool IsInSharedSession() => Photon.Pun.PhotonNetwork.InRoom;

        protected override void Awake()
        {
            base.Awake();
            connection = GetComponent<ConnectionSystem>();
            authentication = GetComponent<AuthenticationSystem>();
            licensing = GetComponent<LicenseSystem>();
            scenario = GetComponent<ScenarioSystem>();
            logging = GetComponent<LogSystem>();
            caching = GetComponent<CacheSystem>();
            models = GetComponent<ModelSystem>();
            interactables = GetComponent<InteractableSystem>();
            colorPresets = GetComponent<ColorPresetSystem>();
            multiplayer = GetComponent<GuideMultiplayerSystem>();
            addressables = GetComponent<AddressableContentSystem>();
            screen = GetComponent<ScreenSystem>();
            ai = GetComponentInChildren<AISystem>();
            analytics = GetComponent<AnalyticsSystem>();

            spectating = GetComponentInChildren<SpectatorSystem>();
            // The handlers are static and are never unsubscribed here, so they stay attached to
            // these subsystem instances.
            spectating.FocusedClientChanged += OnFocusedClientChanged;

            images = GetComponentInChildren<ImageFileSystem>();
            videos = GetComponentInChildren<VideoFileSystem>();

            scenarioPlaying = GetComponentInChildren<ScenarioPlayer>();
            scenarioPlaying.ScenarioStateChanged += OnScenarioStateChanged;

            voice = GetComponentInChildren<VoiceChatSystem>();
            scenarioNetwork = GetComponentInChildren<ScenarioNetworkPlayer>();
            content = GetComponent<ContentSystem>();
            content.AddressableContentLoaded += OnAddressableContentLoaded;
            players = new PlayerProxyList();
            IsGuideApplication = true;
        }

        protected override void Start()
        {

            base.Start();
            Debug.Log($"[Guide] Starting");
        }

        /// <summary>
        /// The object goes into the Guide scene, so it outlives lobby and scenario scene unloads,
        /// which never touch that scene.
        /// </summary>
        public static void MoveGameObjectToScene(GameObject gameObject)
        {
            Scene scene = SceneManager.GetSceneByName(SCENE_NAME);
            SceneManager.MoveGameObjectToScene(gameObject, scene);
        }

        /// <summary>
        /// UsesOrganizationLobbyScene stays false until OnAddressableContentLoaded has run, so
        /// calling this earlier always loads the default lobby. The routine runs as a coroutine on
        /// Instance, and callback fires only after the scene is active and the view grid has faded
        /// in.
        /// </summary>
        public static void LoadLobbyScene(Action callback)
        {
            if (UsesOrganizationLobbyScene)
            {
                Instance.StartCoroutine(LoadOrganizationLobbySceneRoutine(callback));
                return;
            }

            Instance.StartCoroutine(LoadDefaultLobbySceneRoutine(callback));
        }

        /// <summary>
        /// Only raises PreparingScenario; no flags or scenes change here.
        /// </summary>
        public static void PrepareScenarioForOrganization(ScenarioData scenarioData)
        {
            PreparingScenario?.Invoke(scenarioData);
            Debug.Log($"[Guide] Preparing scenario");
        }

        /// <summary>
        /// Returns null when the signed-in user has no organization, so callers must check the
        /// result. The loading flags are set before the operation exists. OnScenarioScenesLoaded
        /// later flips them and swaps the lobby for the scenario scenes.
        /// </summary>
        public static ScenarioSceneLoadOperation LoadScenarioForOrganization()
        {
            if (string.IsNullOrEmpty(authentication.currentUser.organization))
            {
                Debug.LogError($"Organization name is null or empty :: user has not yet signed in.");
                return null;
            }

            LoadingScenario?.Invoke();
            HasLoadedScenarioScenes = false;
            IsLoadingScenarioScenes = true;

            ScenarioSceneLoadOperation scenarioSceneLoadOperation = new ScenarioSceneLoadOperation(multiplayer.SharedScenarioLoadInfo);
            scenarioSceneLoadOperation.OnComplete += OnScenarioScenesLoaded;

            Debug.Log($"[Guide] Loading scenario scenes");
            return scenarioSceneLoadOperation;
        }

        /// <summary>
        /// The scenario unload runs as a coroutine and is not awaited: AI data is cleared and the
        /// connection ended at once. HasLoadedScenarioScenes only turns false when that routine
        /// finishes.
        /// </summary>
        public static void EndSession()
        {
            scenarioPlaying.ResetScenarioStateValues();

            if (HasLoadedScenarioScenes)
            {
                Instance.StartCoroutine(UnloadScenarioScenesRoutine());
                ai.ClearLoadedSessionData();
            }

            if (GetIsLobbySceneLoaded())
            {
                UnloadLobbyScene();
            }

            multiplayer.EndConnection();
        }

        /// <summary>
        /// Player transparency is cleared before the list is reset, so no player stays faded. With
        /// scenario scenes loaded, the coroutine raises both lobby events around the unload and
        /// reload. Otherwise both events fire one after the other, with no scene change.
        /// </summary>
        public static void ReturnToLobbyScene()
        {
            scenarioPlaying.ResetScenarioStateValues();

            players.ClearPlayerTransparency();
            players.Reset();

            if (CanUseAIFeatures())
            {
                ai.ClearLoadedSessionData();
            }

            if (HasLoadedScenarioScenes)
            {
                Instance.StartCoroutine(UnloadScenarioAndLoadLobbyRoutine());
                return;
            }

            ReturningToLobby?.Invoke();
            ReturnedToLobby?.Invoke();
        }

        /// <summary>
        /// The model scene becomes the active scene, so objects created afterwards land in it.
        /// Interaction stays disabled until the scenario reports STARTED or CONTINUED.
        /// </summary>
        private static void OnScenarioScenesLoaded(SceneInstance interactableSceneInstance, SceneInstance modelSceneInstance)
        {
            _interactableSceneInstance = interactableSceneInstance;
            _modelSceneInstance = modelSceneInstance;

            IsLoadingScenarioScenes = false;
            HasLoadedScenarioScenes = true;

            ScenarioSceneUtility.CleanRootGameObjectsFromCameras(modelSceneInstance.Scene);

            SceneManager.SetActiveScene(modelSceneInstance.Scene);
            EnableInteraction(false);

            UnloadLobbyScene();

            // The lobby unload is only requested, not awaited, yet the flag is cleared at once.
            HasLoadedLobbyScene = false;
            LoadedScenarioScenes?.Invoke();
        }

        /// <summary>
        /// STARTED and CONTINUED enable interaction, while PAUSED, STOPPED and RELOADED disable it.
        /// Any other state leaves interaction as it was.
        /// </summary>
        private static void OnScenarioStateChanged(ScenarioState newState)
        {
            switch (newState)
            {
                case ScenarioState.STARTED:
                    EnableInteraction(true);
                    break;

                case ScenarioState.PAUSED:
                    EnableInteraction(false);
                    break;

                case ScenarioState.STOPPED:
                    EnableInteraction(false);
                    break;

                case ScenarioState.CONTINUED:
                    EnableInteraction(true);
                    break;

                case ScenarioState.RELOADED:
                    EnableInteraction(false);
                    break;
            }
        }

        /// <summary>
        /// Only INDIVIDUAL play mode fades every player except the focused actor. In other modes a
        /// focus change leaves transparency alone.
        /// </summary>
        private static void OnFocusedClientChanged(int actorNumber)
        {
            if (scenarioPlaying.CurrentPlayMode == ScenarioPlayMode.INDIVIDUAL)
            {
                players.SetTransparencyForAllExceptPlayer(actorNumber);
            }
        }

        private static void OnAddressableContentLoaded()
        {
            UsesOrganizationLobbyScene = ContentSystem.CheckIfOrganizationUsesLobby();

            if (UsesOrganizationLobbyScene)
            {
                Debug.Log($"[Guide] Organization uses custom lobby");
                return;
            }

            Debug.Log($"[Guide] Organization does not use custom lobby. Using default lobby");
        }

        /// <summary>
        /// Loads the addressable scene under the key "lobby" and keeps its instance for
        /// UnloadLobbyScene and GetIsLobbySceneLoaded. It runs the same steps as the default
        /// routine. callback is null when this routine is reached from
        /// UnloadScenarioAndLoadLobbyRoutine.
        /// </summary>
        private static IEnumerator LoadOrganizationLobbySceneRoutine(Action callback)
        {
            string sceneName = "lobby";
            AsyncOperationHandle<SceneInstance> sceneAsyncOperation = Addressables.LoadSceneAsync(sceneName, LoadSceneMode.Additive, activateOnLoad: true);

            yield return sceneAsyncOperation;

            HasLoadedLobbyScene = true;
            _organizationLobbySceneInstance = sceneAsyncOperation.Result;
            SceneManager.SetActiveScene(_organizationLobbySceneInstance.Scene);

            yield return spectating.FadeViewGrid(true);

            callback?.Invoke();
        }

        private static IEnumerator LoadDefaultLobbySceneRoutine(Action callback)
        {
            // The default lobby is loaded by scene name through SceneManager, not Addressables,
            // and is later unloaded by that name.
            yield return SceneManager.LoadSceneAsync(DEFAULT_LOBBY_SCENE_NAME, LoadSceneMode.Additive);

            HasLoadedLobbyScene = true;
            SceneManager.SetActiveScene(SceneManager.GetSceneByName(DEFAULT_LOBBY_SCENE_NAME));

            yield return spectating.FadeViewGrid(true);

            callback?.Invoke();
        }

        /// <summary>
        /// Order: fade the view out, raise ReturningToLobby, wait for the scenario unload, load the
        /// lobby (which fades back in), then raise ReturnedToLobby.
        /// </summary>
        private static IEnumerator UnloadScenarioAndLoadLobbyRoutine()
        {
            yield return spectating.FadeViewGrid(false);

            ReturningToLobby?.Invoke();

            yield return UnloadScenarioScenesRoutine();

            if (UsesOrganizationLobbyScene)
            {
                yield return LoadOrganizationLobbySceneRoutine(null);
            }
            else
            {
                yield return LoadDefaultLobbySceneRoutine(null);
            }

            ReturnedToLobby?.Invoke();
        }

        /// <summary>
        /// Which path runs depends on the current UsesOrganizationLobbyScene, so it must match the
        /// lobby that was actually loaded. HasLoadedLobbyScene is not changed here.
        /// </summary>
        private static void UnloadLobbyScene()
        {
            if (UsesOrganizationLobbyScene)
            {
                Addressables.UnloadSceneAsync(_organizationLobbySceneInstance, autoReleaseHandle: true);
                return;
            }

            SceneManager.UnloadSceneAsync(DEFAULT_LOBBY_SCENE_NAME);
        }

        private static bool GetIsLobbySceneLoaded()
        {
            string scenename = UsesOrganizationLobbyScene ? _organizationLobbySceneInstance.Scene.name : $"{DEFAULT_LOBBY_SCENE_NAME}";
            return SceneManager.GetSceneByName(scenename).isLoaded;
        }

        /// <summary>
        /// The interactable scene is unloaded only if its instance is valid, while the model scene
        /// is always unloaded. The flag clears after both unloads finish.
        /// </summary>
        private static IEnumerator UnloadScenarioScenesRoutine()
        {
            if (_interactableSceneInstance.IsValid())
            {
                yield return Addressables.UnloadSceneAsync(_interactableSceneInstance, autoReleaseHandle: true);
            }

            yield return Addressables.UnloadSceneAsync(_modelSceneInstance, autoReleaseHandle: true);
            HasLoadedScenarioScenes = false;
        }
    }
}
