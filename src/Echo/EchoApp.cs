using System;
using System.Collections;
using System.Globalization;
using System.Linq;
using Echo.Scenario;
using Echo.Shared;
using Echo.Shared.Player;
using UnityEngine;

namespace Echo
{
    /// <summary>
    /// Root of an Echo application (Explore, Guide, Create, MyEcho). The app's <see cref="EchoSystem"/>s sit on
    /// the same GameObject or its children and are shared through <see cref="GetSharedSystem{T}"/>.
    /// </summary>
    public abstract class EchoApp : MonoBehaviour
    {
        public const string DEFAULT_LOBBY_SCENE_NAME = "DefaultLobby";

        /// <summary>
        /// Culture used to write and read values exchanged with the platform, such as play times.
        /// </summary>
        public static readonly CultureInfo culture = CultureInfo.InvariantCulture;

        public static EchoApp Instance { get; private set; }

        /// <summary>
        /// Which app this root is; each app root overrides it.
        /// </summary>
        protected virtual EchoAppType AppType => EchoAppType.UNKNOWN;

        protected virtual void Awake()
        {
            Instance = this;
        }

        protected virtual void Start()
        {
        }

        /// <summary>
        /// Returns the system of type <typeparamref name="T"/> on the app's GameObject or one of its children.
        /// </summary>
        /// <param name="mustBeInitialized">Log an error when no app has been initialized yet.</param>
        public static T GetSharedSystem<T>(bool mustBeInitialized = true)
        {
            if (Instance == null)
            {
                if (mustBeInitialized)
                {
                    Debug.LogError($"[EchoApp] Requested {typeof(T).Name} before an app was initialized.");
                }

                return default;
            }

            T system = Instance.GetComponent<T>();
            return (system as UnityEngine.Object) != null ? system : Instance.GetComponentInChildren<T>(true);
        }

        /// <summary>
        /// The app that is running; <see cref="EchoAppType.DEV_ENVIRONMENT"/> in a scene without an app root.
        /// </summary>
        public static EchoAppType GetAppType()
        {
            return Instance == null ? EchoAppType.DEV_ENVIRONMENT : Instance.AppType;
        }

        /// <summary>
        /// Whether the AI characters and chat may be used: the licence must allow AI.
        /// </summary>
        public static bool CanUseAIFeatures()
        {
            return Instance != null && Instance.GetCanUseAIFeatures();
        }

        public static SubscriptionTier GetSubscriptionTier()
        {
            return Instance == null ? SubscriptionTier.NONE : Instance.GetAppSubscriptionTier();
        }

        public static bool GetHasReachedDailyAIInteractionLimit()
        {
            AnalyticsSystem analytics = GetSharedSystem<AnalyticsSystem>(false);
            return analytics != null && analytics.HasReachedDailyInteractionLimit;
        }

        /// <summary>
        /// The id of the shared session the app takes part in, or null outside one.
        /// </summary>
        public static string GetCurrentSessionId()
        {
            return Instance == null ? null : Instance.GetSessionId();
        }

        /// <summary>
        /// Whether changes must be shared with the other clients of a session.
        /// </summary>
        public static bool ShouldSynchronizeClients()
        {
            return Instance != null && Instance.IsInSharedSession();
        }

        protected virtual bool GetCanUseAIFeatures()
        {
            LicenseSystem licensing = GetSharedSystem<LicenseSystem>(false);
            return licensing != null && licensing.GetCanUseAI();
        }

        protected virtual SubscriptionTier GetAppSubscriptionTier()
        {
            LicenseSystem licensing = GetSharedSystem<LicenseSystem>(false);
            return licensing == null ? SubscriptionTier.NONE : licensing.GetSubscriptionTier();
        }

        protected virtual string GetSessionId()
        {
            return null;
        }

        protected virtual bool IsInSharedSession()
        {
            return false;
        }

        /// <summary>
        /// Clears the runtime content of every system of the app.
        /// </summary>
        public static void ClearRuntimeCache()
        {
            if (Instance == null)
            {
                return;
            }

            foreach (EchoSystem system in Instance.GetComponentsInChildren<EchoSystem>(true))
            {
                system.ClearRuntimeCache();
            }
        }

        /// <summary>
        /// Whether the scenario of the app's <see cref="ScenarioPlayer"/>, or a shared one the app plays, is being played.
        /// </summary>
        public static bool GetIsPlayingScenario()
        {
            ScenarioPlayer scenarioPlayer = GetSharedSystem<ScenarioPlayer>(false);
            return scenarioPlayer != null && scenarioPlayer.CurrentState == ScenarioState.STARTED
                || Instance != null && Instance.IsPlayingSharedScenario();
        }

        /// <summary>
        /// Whether the app plays a scenario that another app's <see cref="ScenarioPlayer"/> runs.
        /// </summary>
        protected virtual bool IsPlayingSharedScenario()
        {
            return false;
        }

        /// <summary>
        /// Lets the user's input reach the scenario, or stops it, by switching the local player's interaction (its VRIF
        /// grabbers and desktop interaction driver); the scenario's input providers stay on and keep their state.
        /// </summary>
        protected static void EnableInteraction(bool enable)
        {
            foreach (BNG.Grabber grabber in TaggedGameObjects.Player.GetComponentsInChildren<BNG.Grabber>())
            {
                grabber.enabled = enable;
            }

            foreach (DesktopPlayerInteractionDriver driver in TaggedGameObjects.Player.GetComponentsInChildren<DesktopPlayerInteractionDriver>())
            {
                driver.Enable(enable);
            }
        }

        public static Coroutine Coroutine(IEnumerator routine)
        {
            return Instance.StartCoroutine(routine);
        }

        public static bool IsDebugBuild()
        {
            return Debug.isDebugBuild;
        }

        protected static bool HasCommandLineArgument(string argument)
        {
            return Environment.GetCommandLineArgs().Contains(argument);
        }
    }
}
