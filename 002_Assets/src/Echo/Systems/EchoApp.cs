using System;
using System.Collections;
using System.Globalization;
using System.Linq;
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
            return system != null ? system : Instance.GetComponentInChildren<T>(true);
        }

        /// <summary>
        /// The app that is running; <see cref="EchoAppType.DEV_ENVIRONMENT"/> in a scene without an app root.
        /// </summary>
        public static EchoAppType GetAppType()
        {
            return Instance == null ? EchoAppType.DEV_ENVIRONMENT : Instance.AppType;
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
