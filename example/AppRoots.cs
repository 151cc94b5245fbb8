using System;
using System.Reflection;
using Echo.AI;
using Echo.Audio;
using Echo.Auth;
using Echo.Guide.Auth;
using Echo.Networking;
using Echo.Platform.Systems;
using Echo.Platorm.System;
using Echo.Scenario;
using Echo.Scenario.Extension;
using Echo.Scenario.InputProviders;
using Echo.Scenario.Progress;
using Echo.Shared.Player;
using Echo.Shared.Settings;
using Echo.Shared.ThirdParty.VRIF;
using Echo.Thirdparty.VRIF;
using Echo.UI;
using Echo.VoiceChat;
using OpenUtility.Data;
using Photon.Pun;
using Photon.Voice.PUN;
using Photon.Voice.Unity;
using TMPro;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using ControllerHand = BNG.ControllerHand;
using Grabber = BNG.Grabber;
using HandController = BNG.HandController;

namespace Echo.Example
{
    /// <summary>
    /// The apps' root objects as their scenes hold them: the app component first, its systems on the root and its
    /// children, the objects other code finds by tag, and the references the scene sets. Each root is built inactive
    /// in its own scene, so that Awake runs once everything is in place, as when the scene loads.
    /// </summary>
    public static class AppRoots
    {
        public static GameObject BuildExplore()
        {
            GameObject root = NewRoot(EchoExplore.SCENE_NAME);
            root.AddComponent<EchoExplore>();
            root.AddComponent<ConnectionSystem>();
            root.AddComponent<ExploreContentSystem>();
            root.AddComponent<CacheSystem>();
            var screen = root.AddComponent<ExploreScreenSystem>();
            root.AddComponent<LocalizationSystem>();
            root.AddComponent<AnalyticsSystem>();
            root.AddComponent<AddressableContentSystem>();
            AddLicensing(root, "echo-explore");
            root.AddComponent<ScenarioSystem>();
            root.AddComponent<ModelSystem>();
            root.AddComponent<InteractableSystem>();
            var authentication = root.AddComponent<AuthenticationSystem>();
            root.AddComponent<ExploreMultiplayerSystem>();
            root.AddComponent<ColorPresetSystem>();
            root.AddComponent<PlayerSpawnSystem>();

            GameObject providers = AddProviders(root);
            providers.AddComponent<ExploreDataProvider>();
            providers.AddComponent<NetworkMultiplayerDataProvider>();
            AddVoice(root);
            GameObject scenario = Child(root, "Scenario");
            Set(scenario.AddComponent<ExploreScenarioNetworkPlayer>(), "_scenarioPlayer", scenario.AddComponent<ScenarioPlayer>());
            var progressTracker = scenario.AddComponent<ProgressTracker>();
            Set(progressTracker, "_scenarioPlayer", scenario.GetComponent<ScenarioPlayer>());
            Set(progressTracker, "_tracking", ProgressTrackingType.PLAY_TIME);
            var recorder = scenario.AddComponent<IndividualSessionRecorder>();
            Set(recorder, "_scenarioPlayer", scenario.GetComponent<ScenarioPlayer>());
            Set(recorder, "_progressTracker", progressTracker);

            GameObject activity = Child(root, "UserActivityManager");
            activity.AddComponent<UserActivityManager>();
            var activityManager = ScriptableObject.CreateInstance<ScriptableGameObject>();
            activityManager.name = activity.name;
            activityManager.Value = activity;
            Set(authentication, "_activityManager", activityManager);
            ExploreMenuManager menu = ExploreMenu(Canvas(root, "Menu Canvas"), activityManager, out ExploreMenuPage[] pages, "[Login]", "[LoadingScreen]");

            var chat = AddAI<ExploreAIChatSystem>(root, out AIChatMessageBoard board);

            GameObject desktop = Child(root, "Desktop");
            GameObject desktopCanvas = Canvas(desktop, "Desktop Canvas");
            Set(screen, "_screenFader", DesktopFader(desktopCanvas));
            Set(chat, "_desktopChatViewer", ChatViewer(desktopCanvas, "Desktop Chat", board));
            DesktopPlayer(desktop, desktopCanvas, board, menu, ExploreLogin(menu, pages[0], activityManager));

            GameObject vr = Child(root, "VR");
            GameObject vrCamera = VRPlayer(vr, board);
            Set(screen, "_vRScreenFader", VRFader(vrCamera));
            Set(chat, "_vrChatViewer", ChatViewer(Canvas(vr, "VR Canvas"), "VR Chat", board));

            // A conversational scenario has its own chat window in either mode, on a canvas of its own.
            Set(chat, "_conversationalChatViewer", ChatViewer(Canvas(root, "Conversational Canvas"), "Conversational Chat", board));
            Set(root.GetComponent<EchoExplore>(), "exploreModeObjects", new[] { desktop, vr });

            Set(chat.gameObject.AddComponent<ExploreAIPresentationSystem>(), "_chatSystem", chat);
            chat.gameObject.AddComponent<ExploreAICharacterSpawnSystem>();

            RegisterPhotonPrefabs();
            return root;
        }

        public static GameObject BuildGuide()
        {
            GameObject root = NewRoot(EchoGuide.SCENE_NAME);
            root.AddComponent<EchoGuide>();
            root.AddComponent<ConnectionSystem>();
            root.AddComponent<AuthenticationSystem>();
            AddLicensing(root, "echo-guide");
            root.AddComponent<ScenarioSystem>();
            Set(root.AddComponent<LogSystem>(), "applicationName", EchoGuide.PRODUCT_NAME);
            root.AddComponent<CacheSystem>();
            root.AddComponent<ModelSystem>();
            root.AddComponent<InteractableSystem>();
            root.AddComponent<ColorPresetSystem>();
            root.AddComponent<GuideMultiplayerSystem>();
            root.AddComponent<AddressableContentSystem>();
            var screen = root.AddComponent<ScreenSystem>();
            root.AddComponent<AnalyticsSystem>();
            root.AddComponent<GuideContentSystem>();

            GameObject providers = AddProviders(root);
            providers.AddComponent<GuideDataProvider>();
            providers.AddComponent<NetworkMultiplayerDataProvider>();
            AddVoice(root);

            GameObject canvas = Canvas(root, "Canvas");
            Set(screen, "_screenFader", DesktopFader(canvas));

            GameObject spectator = Child(root, "Spectator");
            var spectating = spectator.AddComponent<SpectatorSystem>();
            var views = new RawImage[6];
            for (int i = 0; i < views.Length; i++)
            {
                views[i] = UI<RawImage>(canvas, $"View {i + 1}");
            }

            Set(spectating, "_views", views);
            Set(spectating, "_spectatorClientPrefab", SpectatorClientPrefab());
            var loadingScreen = UI<CanvasGroup>(canvas, "Loading Screen").gameObject.AddComponent<FadeableElement>();
            Set(spectating, "_loadingScreen", loadingScreen);
            Set(spectating, "_loadingIndicator", UI<Image>(loadingScreen.gameObject, "Loading Indicator"));

            GameObject scenario = Child(root, "Scenario");
            var scenarioPlayer = scenario.AddComponent<ScenarioPlayer>();
            var progressTracker = scenario.AddComponent<ProgressTracker>();
            Set(progressTracker, "_scenarioPlayer", scenarioPlayer);
            Set(progressTracker, "_tracking", ProgressTrackingType.PLAY_TIME);
            var scenarioNetwork = scenario.AddComponent<ScenarioNetworkPlayer>();
            Set(scenarioNetwork, "_scenarioPlayer", scenarioPlayer);
            Set(scenarioNetwork, "_progressTracker", progressTracker);

            AddAI<GuideAIChatSystem>(root, out _).gameObject.AddComponent<GuideAICharacterSpawnSystem>();

            RegisterPhotonPrefabs();
            return root;
        }

        public static GameObject BuildCreate()
        {
            GameObject root = NewRoot("EchoCreate");
            root.AddComponent<EchoCreate>();
            root.AddComponent<ConnectionSystem>();
            root.AddComponent<AuthenticationSystem>();
            root.AddComponent<CacheSystem>();
            AddLicensing(root, "echo-create");
            root.AddComponent<ScenarioSystem>();
            root.AddComponent<InteractableSystem>();
            root.AddComponent<ModelSystem>();
            root.AddComponent<ImageFileSystem>();
            root.AddComponent<VideoFileSystem>();
            root.AddComponent<AddressableContentSystem>();
            Child(root, "Content").AddComponent<CreateContentSystem>();
            AddCreateAI(root);
            return root;
        }

        public static GameObject BuildMyEcho()
        {
            GameObject root = NewRoot("MyEcho");
            root.AddComponent<MyEcho>();
            root.AddComponent<ConnectionSystem>();
            root.AddComponent<AuthenticationSystem>();
            AddLicensing(root, "echo-myecho");
            root.AddComponent<ColorPresetSystem>();
            root.AddComponent<ScenarioSystem>();
            root.AddComponent<CacheSystem>();
            root.AddComponent<InteractableSystem>();
            root.AddComponent<ModelSystem>();
            root.AddComponent<ImageFileSystem>();
            root.AddComponent<VideoFileSystem>();
            root.AddComponent<LocalizationSystem>();
            root.AddComponent<AddressableContentSystem>();
            Child(root, "Content").AddComponent<MyEchoContentSystem>();
            AddCreateAI(root);
            return root;
        }

        /// <summary>
        /// The app's scene, made active, and its root object in it, inactive until it is complete. The project's
        /// locales are registered, as its Localization settings asset holds them.
        /// </summary>
        private static GameObject NewRoot(string sceneName)
        {
            LocalizationSettings.AvailableLocales.AddLocale(Locale.CreateLocale("en"));
            LocalizationSettings.AvailableLocales.AddLocale(Locale.CreateLocale("nl"));
            SceneManager.SetActiveScene(SceneManager.CreateScene(sceneName));
            var root = new GameObject(sceneName);
            root.SetActive(false);
            return root;
        }

        private static GameObject Child(GameObject parent, string name, string tag = "Untagged")
        {
            var child = new GameObject(name) { tag = tag };
            child.transform.SetParent(parent.transform, false);
            return child;
        }

        private static void AddLicensing(GameObject root, string productCode)
        {
            var licensing = root.AddComponent<LicenseSystem>();
            Set(licensing, "liveProductCode", productCode);
            Set(licensing, "developmentProductCode", productCode + "-dev");
        }

        /// <summary>
        /// The object tagged "Provider": the app's platform data provider goes on it, beside the image and video file
        /// systems, which provide the scenario's remote textures and videos.
        /// </summary>
        private static GameObject AddProviders(GameObject root)
        {
            GameObject providers = Child(root, "Providers", "Provider");
            providers.AddComponent<ImageFileSystem>();
            providers.AddComponent<VideoFileSystem>();
            return providers;
        }

        private static void AddVoice(GameObject root)
        {
            GameObject voice = Child(root, "Voice");
            var voiceChat = voice.AddComponent<VoiceChatSystem>();
            Set(voiceChat, "_voiceClient", voice.AddComponent<PunVoiceClient>());
            Set(voiceChat, "_recorder", voice.AddComponent<Recorder>());
            Set(voiceChat, "_deviceProvider", voice.AddComponent<AudioDeviceProvider>());
        }

        /// <summary>
        /// The object tagged "AI": the AI system with its settings assets, and the app's chat system with its
        /// synchronizer, exporter and message board.
        /// </summary>
        private static T AddAI<T>(GameObject root, out AIChatMessageBoard board) where T : AIChatSystem
        {
            GameObject ai = Child(root, "AI", "AI");
            SetAISettings(ai.AddComponent<AISystem>());
            var chat = ai.AddComponent<T>();
            ai.AddComponent<AIChatSynchronizer>();
            ai.AddComponent<AIChatExporter>();
            board = Child(ai, "Chat").AddComponent<AIChatMessageBoard>();
            Set(chat, "_messageBoard", board);
            return chat;
        }

        private static void AddCreateAI(GameObject root)
        {
            SetAISettings(Child(root, "AI", "AI").AddComponent<CreateAISystem>());
        }

        private static void SetAISettings(AISystem ai)
        {
            var assistantSettings = ScriptableObject.CreateInstance<AssistantSettings>();
            assistantSettings.name = "AssistantSettings";
            var localizedStrings = ScriptableObject.CreateInstance<LocalizedStringGroup>();
            localizedStrings.name = "LocalizedStringGroup";
            Set(localizedStrings, "_table", new LocalizedStringTable("Text"));
            Set(ai, "_baseAssistantSettings", assistantSettings);
            Set(ai, "_localizedStrings", localizedStrings);
        }

        /// <summary>
        /// The desktop player, tagged "Player": its controller walks it with its camera, points at the scenario's
        /// interactables, talks with the AI characters, and opens the in-session menu.
        /// </summary>
        private static void DesktopPlayer(GameObject desktop, GameObject canvas, AIChatMessageBoard board, ExploreMenuManager menu, ExploreLoginUIManager login)
        {
            GameObject player = Child(desktop, "Desktop Player", EchoExplore.PLAYER_TAG);
            player.AddComponent<CharacterController>();
            var camera = Child(player, "Camera", "MainCamera").AddComponent<Camera>();
            var interaction = player.AddComponent<DesktopPlayerInteractionDriver>();
            Set(interaction, "_camera", camera);
            Set(interaction, "_layerMask", (LayerMask)(1 << LayerMask.NameToLayer("Default") | 1 << LayerMask.NameToLayer("InteractableCollision")));
            Set(interaction, "_cursorPrefab", Prefab("Interaction Cursor"));
            var conversation = player.AddComponent<PlayerConversationBehaviour>();
            Set(conversation, "_messageBoard", board);
            Set(conversation, "_eyesTransform", camera.transform);
            Set(conversation, "_checkTransform", player.transform);

            var menuPopup = UI<ExploreMainMenuPopup>(canvas, "Menu Popup");
            GameObject panel = UI<CanvasGroup>(menuPopup.gameObject, "Panel").gameObject;
            panel.SetActive(false);
            Set(menuPopup, "popupObject", panel);
            Set(menuPopup, "_leaveButton", UI<Button>(panel, "Leave"));
            Set(menuPopup, "_resumeButton", UI<Button>(panel, "Resume"));
            Set(menuPopup, "titleText", UI<TextMeshProUGUI>(panel, "Title"));
            Set(menuPopup, "popupText", UI<TextMeshProUGUI>(panel, "Text"));
            Set(menuPopup, "_exploreMenuManager", menu);
            Set(menuPopup, "_loginManager", login);

            var controller = player.AddComponent<DesktopPlayerController>();
            Set(controller, "_camera", camera);
            Set(controller, "_menuPopup", menuPopup);
            Set(controller, "_conversationBehaviour", conversation);
            Set(controller, "_interactionDriver", interaction);
            Set(controller, "_interactionCrosshair", UI<RectTransform>(canvas, "Crosshair"));
            Set(controller, "_controls", DesktopPlayerControls.KEYBOARD_AND_MOUSE);
            Set(controller, "_options", new PlayerInputControlOptions { enableInteraction = true });
            Set(controller, "_standaloneProxy", StandaloneProxy(camera.transform, player.transform, player.transform, player.transform));
        }

        /// <summary>
        /// The VR player, tagged "Player": a camera and two tracked hands whose index fingers touch the UI and the
        /// interactables, the data its networked proxy copies, and its conversation with the AI characters.
        /// Returns its camera.
        /// </summary>
        private static GameObject VRPlayer(GameObject vr, AIChatMessageBoard board)
        {
            GameObject player = Child(vr, "VR Player", EchoExplore.PLAYER_TAG);
            player.AddComponent<CharacterController>();
            GameObject camera = Child(player, "Camera", "MainCamera");
            camera.AddComponent<Camera>();
            var controller = player.AddComponent<VRPlayerController>();
            var data = player.AddComponent<VRIFPlayerDataProvider>();
            var hands = new Transform[2];
            foreach (string side in new[] { "left", "right" })
            {
                GameObject hand = Child(player, side == "left" ? "Left Hand" : "Right Hand");
                var handController = hand.AddComponent<HandController>();
                handController.grabber = Child(hand, "Grabber").AddComponent<Grabber>();
                handController.grabber.HandSide = side == "left" ? ControllerHand.Left : ControllerHand.Right;
                var device = hand.AddComponent<VRIFTrackedDeviceInfo>();
                Set(device, "_controller", handController);
                Set(data, $"_{side}HandController", handController);
                Set(data, $"_{side}TrackedDeviceInfo", device);
                Set(controller, $"_{side}Hand", hand.transform);
                GameObject finger = Child(hand, "Index Finger");
                finger.AddComponent<SphereCollider>();
                Set(controller, $"_{side}FingerCollision", finger.AddComponent<RigidbodyCollisionStateProvider>());
                hands[side == "left" ? 0 : 1] = hand.transform;
            }

            Set(controller, "_mainCamera", camera.transform);
            Set(controller, "_observableDataProvider", data);
            Set(controller, "_standaloneProxy", StandaloneProxy(camera.transform, hands[0], hands[1], player.transform));

            var conversation = player.AddComponent<PlayerConversationBehaviour>();
            Set(conversation, "_messageBoard", board);
            Set(conversation, "_eyesTransform", camera.transform);
            Set(conversation, "_checkTransform", player.transform);
            return camera;
        }

        /// <summary>
        /// The Explore menu on its object: its pages, inactive until opened (the first opens at start), the popup that asks
        /// before going back or logging out, and the user activity manager whose inactivity returns it to the login page.
        /// </summary>
        public static ExploreMenuManager ExploreMenu(GameObject menuObject, ScriptableGameObject activityManager, out ExploreMenuPage[] pages, params string[] pageNames)
        {
            var menu = menuObject.AddComponent<ExploreMenuManager>();
            pages = new ExploreMenuPage[pageNames.Length];
            for (int i = 0; i < pageNames.Length; i++)
            {
                pages[i] = UI<CanvasGroup>(menuObject, pageNames[i]).gameObject.AddComponent<ExploreMenuPage>();
                pages[i].gameObject.SetActive(false);
            }

            Set(menu, "menuPages", pages);
            menu.defaultPopup = MenuPopup(menuObject);
            menu.defaultPopup.gameObject.SetActive(false);
            Set(menu, "_activityManager", activityManager);
            return menu;
        }

        /// <summary>A menu's popup: its title, text, and confirm and cancel buttons.</summary>
        public static Popup MenuPopup(GameObject parent)
        {
            var popup = UI<CanvasGroup>(parent, "Popup").gameObject.AddComponent<Popup>();
            Set(popup, "titleText", UI<TextMeshProUGUI>(popup.gameObject, "Title"));
            Set(popup, "popupText", UI<TextMeshProUGUI>(popup.gameObject, "Text"));
            Set(popup, "confirmButton", UI<Button>(popup.gameObject, "Confirm").gameObject);
            Set(popup, "cancelButton", UI<Button>(popup.gameObject, "Cancel").gameObject);
            return popup;
        }

        /// <summary>
        /// The Auth0 sign-in on the menu's object, which stays active while pages open and close (its settings asset, the
        /// activity manager whose inactivity logs out, the menu whose popup asks before logging out); the login page holds
        /// its status text, the device code with the address to enter it at, and the login button, and starts the sign-in
        /// when it opens. The menu's login UI manager asks before logging out and then opens a page.
        /// </summary>
        private static ExploreLoginUIManager ExploreLogin(ExploreMenuManager menu, ExploreMenuPage loginPage, ScriptableGameObject activityManager)
        {
            var auth0 = menu.gameObject.AddComponent<Auth0LoginManager>();
            auth0.appAuth0Settings = ScriptableObject.CreateInstance<Auth0Settings>();
            auth0.appAuth0Settings.Domain = "echo.eu.auth0.example";
            auth0.appAuth0Settings.ClientIdNative = "echo-explore-desktop";
            Set(auth0, "loginStatusText", UI<TextMeshProUGUI>(loginPage.gameObject, "Status"));
            auth0.loginCodeText = UI<TMP_InputField>(loginPage.gameObject, "Code");
            auth0.loginURLText = UI<TMP_InputField>(loginPage.gameObject, "URL");
            auth0.loginButton = UI<Button>(loginPage.gameObject, "Login");
            auth0._menuManager = menu;
            Set(auth0, "_activityManager", activityManager);
            loginPage.onPageOpened.AddListener(auth0.StartLoginFlow);
            Set(menu, "_loginManager", auth0);
            var login = menu.gameObject.AddComponent<ExploreLoginUIManager>();
            Set(login, "_menuManager", menu);
            Set(login, "_auth0LoginManager", auth0);
            Set(login, "_logoutPromptTitle", Localized("logout.prompt.title", "Log out", "Uitloggen"));
            Set(login, "_defaultLogoutPromptText", Localized("logout.prompt.text", "Do you want to log out?", "Wil je uitloggen?"));
            Set(login, "_logoutAsGuestPromptText", Localized("logout.prompt.guest", "Do you want to leave as a guest?", "Wil je als gast vertrekken?"));
            return login;
        }

        /// <summary>
        /// An entry of the Explore string table in the project's two locales, as its string table collection holds it.
        /// </summary>
        private static LocalizedString Localized(string key, string english, string dutch)
        {
            LocalizationSettings.AddStringEntry("Explore", key, "en", english);
            LocalizationSettings.AddStringEntry("Explore", key, "nl", dutch);
            return new LocalizedString("Explore", key);
        }

        private static StandalonePlayerProxy StandaloneProxy(Transform head, Transform leftHand, Transform rightHand, Transform body)
        {
            var proxy = new StandalonePlayerProxy();
            Set(proxy, "_head", head);
            Set(proxy, "_leftHand", leftHand);
            Set(proxy, "_rightHand", rightHand);
            Set(proxy, "_body", body);
            return proxy;
        }

        private static GameObject Canvas(GameObject parent, string name)
        {
            GameObject canvas = Child(parent, name);
            canvas.AddComponent<RectTransform>();
            canvas.AddComponent<Canvas>();
            return canvas;
        }

        private static T UI<T>(GameObject parent, string name) where T : Component
        {
            GameObject element = Child(parent, name);
            element.AddComponent<RectTransform>();
            return element.AddComponent<T>();
        }

        private static ScreenFader DesktopFader(GameObject canvas)
        {
            var fader = UI<CanvasGroup>(canvas, "Screen Fader").gameObject;
            fader.AddComponent<Image>().color = Color.black;
            return fader.AddComponent<DesktopScreenFader>();
        }

        private static ScreenFader VRFader(GameObject camera)
        {
            GameObject fader = Child(camera, "Screen Fader");
            var material = new Material(Shader.Find("Echo/ScreenFade")) { name = "ScreenFade" };
            material.SetColor("_OverlayColor", Color.black);
            fader.AddComponent<Renderer>().sharedMaterial = material;
            return fader.AddComponent<VRScreenFader>();
        }

        /// <summary>
        /// A chat window, closed until the app opens it: an input field, the list of messages with the message text the
        /// window copies into it for each message, and the presentation viewer that shows the AI character's slides.
        /// </summary>
        private static AIChatViewer ChatViewer(GameObject canvas, string name, AIChatMessageBoard board)
        {
            var viewer = UI<AIChatViewer>(canvas, name);
            viewer.gameObject.SetActive(false);
            Set(viewer, "_messageBoard", board);
            var input = UI<TMP_InputField>(viewer.gameObject, "Input");
            input.placeholder = UI<TextMeshProUGUI>(input.gameObject, "Placeholder");
            Set(viewer, "_inputField", input);
            Set(viewer, "_messageContainer", UI<RectTransform>(viewer.gameObject, "Messages"));
            Set(viewer, "_messagePrefab", UI<TextMeshProUGUI>(viewer.gameObject, "Message"));
            AddPresentationViewer(viewer.gameObject);
            return viewer;
        }

        /// <summary>
        /// The presentation viewer of a chat window, hidden until a presentation is prepared: its loading indicator, the
        /// slides and their navigation, and the slide prefab (a title with a text or an image) it copies for each slide.
        /// </summary>
        private static void AddPresentationViewer(GameObject window)
        {
            var viewer = window.AddComponent<AIPresentationViewer>();
            GameObject presentation = UI<LayoutElement>(window, "Presentation").gameObject;
            presentation.SetActive(false);
            Set(viewer, "_presentationObject", presentation);
            Set(viewer, "_presentationContent", UI<RectTransform>(presentation, "Slides").gameObject);
            Set(viewer, "_presentationLoadingIndicator", UI<Image>(presentation, "Loading Indicator").gameObject);
            GameObject navigation = UI<RectTransform>(presentation, "Navigation").gameObject;
            Set(viewer, "_presentationNavigation", navigation);
            Set(viewer, "_previousSlideButton", UI<Button>(navigation, "Previous"));
            Set(viewer, "_nextSlideButton", UI<Button>(navigation, "Next"));
            Set(viewer, "_slideNavigationCounter", UI<TextMeshProUGUI>(navigation, "Counter"));

            // The slide prefab is active, as its asset is, so that each copy shows.
            GameObject slidePrefab = new GameObject("Presentation Slide");
            slidePrefab.AddComponent<RectTransform>();
            var slide = slidePrefab.AddComponent<SlidePresentationViewer>();
            Set(slide, "_title", UI<TextMeshProUGUI>(slidePrefab, "Title"));
            Set(slide, "_text", UI<TextMeshProUGUI>(slidePrefab, "Text"));
            Set(slide, "_image", UI<RawImage>(slidePrefab, "Image"));
            Set(viewer, "_presentationSlidePrefab", slidePrefab);
        }

        /// <summary>
        /// A prefab as the project's assets hold it: inactive, outside the app's object tree.
        /// </summary>
        private static GameObject Prefab(string name)
        {
            var prefab = new GameObject(name);
            prefab.SetActive(false);
            return prefab;
        }

        /// <summary>
        /// The prefabs in the project's Resources folder that Photon instantiates by name, on the client that creates
        /// them and on the others in the room: the explores' player proxies and the guide's scenario pointer and
        /// synchronizer.
        /// </summary>
        private static void RegisterPhotonPrefabs()
        {
            foreach (GameObject prefab in new[] { PlayerProxyPrefab(), NetworkPrefab("ScenarioPointer", typeof(ScenarioPointer)), NetworkPrefab("ScenarioSynchronizer", typeof(ScenarioSynchronizer)) })
            {
                Resources.Register(prefab.name, prefab);
            }
        }

        private static GameObject NetworkPrefab(string name, params Type[] components)
        {
            GameObject prefab = Prefab(name);
            prefab.AddComponent<PhotonView>();
            foreach (Type component in components)
            {
                prefab.AddComponent(component);
            }

            return prefab;
        }

        /// <summary>
        /// The networked player: a head, a body and two hands with their renderers, and their transparent materials; the
        /// head's and hands' poses and the hands' animators are what its view sends to the other clients.
        /// </summary>
        private static GameObject PlayerProxyPrefab()
        {
            GameObject prefab = NetworkPrefab("PlayerProxy");
            prefab.tag = EchoExplore.PLAYER_TAG;
            var proxy = prefab.AddComponent<PlayerProxyBehaviour>();
            Set(proxy, "_views", prefab.GetComponents<PhotonView>());
            Renderer head = ProxyPart(prefab, "Head"), body = ProxyPart(prefab, "Body");
            Renderer leftHand = ProxyPart(prefab, "Left Hand"), rightHand = ProxyPart(prefab, "Right Hand");
            Set(proxy, "_head", head.transform);
            Set(proxy, "_body", body.transform);
            Set(proxy, "_leftHand", leftHand.transform);
            Set(proxy, "_rightHand", rightHand.transform);
            Set(proxy, "_headRenderer", head);
            Set(proxy, "_bodyRenderer", body);
            Set(proxy, "_handRenderers", new[] { leftHand, rightHand });
            Set(proxy, "_transparentHeadMaterial", BlankMaterial("Transparent Head"));
            Set(proxy, "_transparentBodyMaterial", BlankMaterial("Transparent Body"));
            Set(proxy, "_transparentHandMaterial", BlankMaterial("Transparent Hand"));
            foreach (Renderer part in new[] { head, leftHand, rightHand })
            {
                part.gameObject.AddComponent<PhotonCustomTransformView>().UseLocal = false;
            }

            var synchronizer = prefab.AddComponent<VRIFPlayerDataSynchronizer>();
            Set(synchronizer, "_leftHandAnimator", HandAnimator(leftHand));
            Set(synchronizer, "_rightHandAnimator", HandAnimator(rightHand));
            Set(proxy, "_dataSynchronizer", synchronizer);
            return prefab;
        }

        /// <summary>
        /// A hand's animator with the VRIF hand controller's grip (Flex) and pose parameters, and its view of the grip, the
        /// pose and the weights of the thumb and point layers.
        /// </summary>
        private static Animator HandAnimator(Renderer hand)
        {
            var animator = hand.gameObject.AddComponent<Animator>();
            animator.runtimeAnimatorController = RuntimeAnimatorController.Create("Hand",
                new AnimatorControllerParameter { name = "Flex", type = AnimatorControllerParameterType.Float },
                new AnimatorControllerParameter { name = "Pose", type = AnimatorControllerParameterType.Int });
            var view = hand.gameObject.AddComponent<PhotonAnimatorView>();
            view.SetParameterSynchronized("Flex", PhotonAnimatorView.ParameterType.Float, PhotonAnimatorView.SynchronizeType.Discrete);
            view.SetParameterSynchronized("Pose", PhotonAnimatorView.ParameterType.Int, PhotonAnimatorView.SynchronizeType.Discrete);
            for (int layer = 0; layer < 3; layer++)
            {
                view.SetLayerSynchronized(layer, PhotonAnimatorView.SynchronizeType.Discrete);
            }

            return animator;
        }

        private static Renderer ProxyPart(GameObject proxy, string name)
        {
            var renderer = Child(proxy, name).AddComponent<Renderer>();
            renderer.sharedMaterial = BlankMaterial(name);
            return renderer;
        }

        /// <summary>
        /// A blank placeholder for a material of the project's art.
        /// </summary>
        private static Material BlankMaterial(string name) => new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = name };

        private static SpectatorClient SpectatorClientPrefab()
        {
            GameObject prefab = Prefab("SpectatorClient");
            var client = prefab.AddComponent<SpectatorClient>();
            Set(client, "_camera", prefab.AddComponent<Camera>());
            return client;
        }

        /// <summary>
        /// Sets a serialized field, public or private, as the scene does.
        /// </summary>
        public static void Set(object target, string field, object value)
        {
            for (Type type = target.GetType(); type != null; type = type.BaseType)
            {
                FieldInfo info = type.GetField(field, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
                if (info != null)
                {
                    info.SetValue(target, value);
                    return;
                }
            }

            throw new MissingFieldException(target.GetType().Name, field);
        }
    }
}
