/*
 * Runs the in-headset menu. A controller binding toggles it; opening fades a CanvasGroup in with
 * LeanTween and shows the first page, and closing fades it out before deactivating the object.
 * Pages are FadeableElement objects, and OpenPage enables the requested one and disables the rest.
 * The leave and logout buttons branch on EchoExplore.SessionType, and an individual logout also
 * resets scenario state and AI session data. menuObject must carry a CanvasGroup, which Awake
 * caches.
 */
using UnityEngine;
using UnityEngine.UI;
using BNG;

namespace Echo
{
    public class VRMenu : MonoBehaviour
    {
        [Header("Visibility Settings")]
        [SerializeField] private float fadeDuration = 0.25f;

        [Header("References")]
        [SerializeField] private UnityEngine.UI.Button _leaveButton;
        [SerializeField] private UnityEngine.UI.Button _logoutButton;
        [SerializeField] private ExploreMenuManager _exploreMenuManager;
        [SerializeField] private UI.ExploreLoginUIManager _loginManager;

        [Header("Buttons")]
        [SerializeField] private ControllerBinding controllerBinding;

        [Header("Components")]
        [SerializeField] private GameObject menuObject;
        [SerializeField] private FadeableElement[] menuPages;

        private CanvasGroup _canvasGroup;

        /// <summary>
        /// Index of the page last requested, or -1 until a page is opened.
        /// </summary>
        private int currentMenuPage = -1;
        public bool IsOpened { get; private set; }

        private void Awake()
        {
            _canvasGroup = menuObject.GetComponent<CanvasGroup>();
        }

        private void OnEnable()
        {
            _leaveButton.onClick.AddListener(OnLeaveButtonClicked);
            _logoutButton.onClick.AddListener(OnLogoutButtonClicked);
        }

        private void OnDisable()
        {
            _leaveButton.onClick.RemoveListener(OnLeaveButtonClicked);
            _logoutButton.onClick.RemoveListener(OnLogoutButtonClicked);
        }

        void Update()
        {
            // A binding of None turns off controller toggling; otherwise Toggle runs on every
            // frame for which GetControllerBindingValue returns true.
            if (controllerBinding != ControllerBinding.None && InputBridge.Instance.GetControllerBindingValue(controllerBinding))
            {
                Toggle();
            }
        }

        public void Toggle()
        {
            if (IsOpened)
            {
                Close();
            }
            else
            {
                Open();
            }
        }

        public void Open()
        {
            // Stops any fade still running on the menu, so a close in progress is not finished by
            // Disable after reopening.
            LeanTween.cancel(menuObject);

            if (!IsOpened)
            {
                if (!menuObject.activeInHierarchy)
                {
                    menuObject.SetActive(true);
                    _canvasGroup.alpha = 0;
                }

                // Every opening starts on page 0, whichever page was shown when the menu closed.
                OpenPage(0);
                LeanTween.alphaCanvas(_canvasGroup, 1, fadeDuration);
                IsOpened = true;
            }
        }
 
        public void Close()
        {
            if (IsOpened)
            {
                LeanTween.alphaCanvas(_canvasGroup, 0, fadeDuration).setOnComplete(Disable);
                // IsOpened changes at the start of the fade, so a toggle during fade-out reopens
                // the menu.
                IsOpened = false;
            }
        }

        private void Disable()
        {
            menuObject.SetActive(false);
        }

        private void OnLogoutButtonClicked()
        {
            // Outside a loaded or loading scenario the "[Login]" prompt is used. Session types
            // other than individual and team do nothing.
            if (EchoExplore.HasLoadedOrIsLoadingScenarioScenes)
            {
                switch (EchoExplore.SessionType)
                {
                    case ExploreSessionType.INDIVIDUAL:
                        OnLogoutDuringIndividualSession();
                        break;
                    case ExploreSessionType.TEAM:
                        _loginManager.LogoutWithAction(EchoExplore.multiplayer.EndConnectionWithGuide);
                        break;
                }
            }
            else
            {
                _loginManager.LogoutWithPageTransitionPrompt("[Login]");
            }
        }

        /// <summary>
        /// After starting the logout prompt, the scenario state values are reset. Loaded AI session
        /// data is cleared only when AI features are available.
        /// </summary>
        private void OnLogoutDuringIndividualSession()
        {
            _loginManager.LogoutWithPageTransitionPrompt("[LoadingScreen]");

            EchoExplore.scenarioPlaying.ResetScenarioStateValues();
            if (EchoApp.CanUseAIFeatures())
            {
                EchoExplore.ai.ClearLoadedSessionData();
            }
        }

        private void OnLeaveButtonClicked()
        {
            switch (EchoExplore.SessionType)
            {
                case ExploreSessionType.INDIVIDUAL:
                    _exploreMenuManager.PreviousPage();
                    break;
                case ExploreSessionType.TEAM:
                    EchoExplore.multiplayer.EndConnectionWithGuide();
                    break;
            }
        }

        /// <summary>
        /// Finds the first page whose GameObject name equals pageName exactly. With no match it
        /// logs the name and leaves the current page shown.
        /// </summary>
        public void OpenPageByName(string pageName)
        {
            int pageIndex = -1;

            for (int i = 0; i < menuPages.Length; i++)
            {
                if (menuPages[i].gameObject.name == pageName)
                {
                    pageIndex = i;
                    break;
                }
            }

            if (pageIndex == -1)
            {
                Debug.Log($"Page not found: {pageName}");
                return;
            }

            OpenPage(pageIndex);
        }

        /// <summary>
        /// Enables the page at pageIndex and disables every other page, so an index outside the
        /// array disables them all. Null entries are logged and skipped so the remaining pages
        /// still update.
        /// </summary>
        public void OpenPage(int pageIndex) {
            currentMenuPage = pageIndex;

            for (int i = 0; i < menuPages.Length; i++)
            {
                if (menuPages[i] == null)
                {
                    Debug.LogError($"menuPages[{i}] is null. Ensure all elements are assigned in the Inspector.");
                    continue;
                }

                if (i == pageIndex)
                {
                    menuPages[i].Enable(false);
                }
                else
                {
                    menuPages[i].Disable(false);
                }
            }
        }
    }
}
