using UnityEngine;

namespace Echo
{
    public class EchoCreate : EchoApp
    {
        public static AuthenticationSystem authentication;
        public static LicenseSystem licensing;
        public static ContentSystem content;
        public static ScenarioSystem scenarios;
        public static InteractableSystem interactables;
        public static ModelSystem models;
        public static ImageFileSystem images;
        public static VideoFileSystem videos;
        public static CreateAISystem ai;

        protected override EchoAppType AppType => EchoAppType.CREATE;

        protected override void Awake()
        {
            base.Awake();
            authentication = GetComponent<AuthenticationSystem>();
            licensing = GetComponent<LicenseSystem>();
            content = GetComponentInChildren<ContentSystem>();
            scenarios = GetComponent<ScenarioSystem>();
            interactables = GetComponent<InteractableSystem>();
            models = GetComponent<ModelSystem>();
            images = GetComponent<ImageFileSystem>();
            videos = GetComponent<VideoFileSystem>();
            ai = GetComponentInChildren<CreateAISystem>();
        }

        protected override void Start()
        {
            base.Start();
            Debug.Log($"[Create] Starting");
        }
    }
}
