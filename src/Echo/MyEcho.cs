/*
 * Bootstraps the MyEcho app. On Awake it gathers the subsystems it uses into static fields, so
 * other code can reach them through the class, and marks the process as a MyEcho application.
 * Start only logs after the base start-up. The fields are null until Awake has run.
 */
using Echo.Networking;
using Echo.Shared;
using Echo.VoiceChat;
using Newtonsoft.Json;
using UnityEngine;

namespace Echo
{
    public class MyEcho : EchoApp
    {
        public static ConnectionSystem connection;
        public static AuthenticationSystem authentication;
        public static LicenseSystem licensing;
        public static ColorPresetSystem colorPresets;
        public static ScenarioSystem scenarios;
        public static CacheSystem caching;
        public static ContentSystem content;
        public static InteractableSystem interactables;
        public static ModelSystem models;
        public static ImageFileSystem images;
        public static VideoFileSystem videos;
        public static LocalizationSystem localization;
        public static CreateAISystem ai;
        /// <summary>
        /// Set to true in Awake and never reset, so it stays true for the rest of the run.
        /// </summary>
        public static bool IsMyEchoApplication = false;

        protected override EchoAppType AppType => EchoAppType.MYECHO;

        protected override void Awake()
        {
            base.Awake();
            connection = GetComponent<ConnectionSystem>();
            authentication = GetComponent<AuthenticationSystem>();
            licensing = GetComponent<LicenseSystem>();
            colorPresets = GetComponent<ColorPresetSystem>();
            scenarios = GetComponent<ScenarioSystem>();
            caching = GetComponent<CacheSystem>();
            // ContentSystem and CreateAISystem are searched in child objects too, while the rest
            // must sit on this object itself. This differs from EchoGuide for the image, video and
            // content systems.
            content = GetComponentInChildren<ContentSystem>();
            interactables = GetComponent<InteractableSystem>();
            models = GetComponent<ModelSystem>();
            images = GetComponent<ImageFileSystem>();
            videos = GetComponent<VideoFileSystem>();
            localization = GetComponent<LocalizationSystem>();
            ai = GetComponentInChildren<CreateAISystem>();
            IsMyEchoApplication = true;
        }

        protected override void Start()
        {
            base.Start();
            Debug.Log($"[MyEcho] Starting");
        }
    }
}
