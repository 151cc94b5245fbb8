/*
 * Drives the Explore status window and turns multiplayer and session events into
 * inspector-configured UnityEvents. OnEnable subscribes to the multiplayer events, the explore
 * state change event and the menu's return-home event, then applies the current state at once;
 * OnDisable removes the same handlers. Each explore state chooses whether the window is shown,
 * which localized title and text it carries, and whether StatusWindowHideTimer should hide it
 * again. The guide-left and leave-session flows can go through the menu's default popup, and
 * confirming that popup raises the matching event.
 */
using System.Collections;
using Echo.Auth;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Localization;
using UnityEngine.UI;

namespace Echo {
    /// <summary>
    /// Controls the display and interactivity of the Explore status window.
    /// </summary>
    public class ExploreTeamSessionStatusUI : MonoBehaviour {
        /// <summary>
        /// Data structure containing the title and text of a <see cref="StatusText"/> message.
        /// </summary>
        private struct StatusText {
            /// <summary>
            /// The display title for the status text.
            /// </summary>
            public string title;

            /// <summary>
            /// The text to display under the status title.
            /// </summary>
            public string text;

            /// <summary>
            /// Creates a new set of data with the given <paramref name="title"/> and <paramref name="text"/>.
            /// </summary>
            public StatusText(string title, string text) {
                this.title = title;
                this.text = text;
            }
        }

        #region Inspector
        /// <summary>
        /// Title and text strings come in pairs. OnExploreStateChanged passes each state's pair
        /// together to SetStatusText, and the two popup pairs are shown by the guide-left and
        /// back-button flows.
        /// </summary>
        [Header("Localization Strings")]
        [SerializeField] private LocalizedString statusStartingTitle;
        [SerializeField] private LocalizedString statusStartingText;
        [SerializeField] private LocalizedString statusConnectingTitle;
        [SerializeField] private LocalizedString statusConnectingText;
        [SerializeField] private LocalizedString statusScenarioWaitTitle;
        [SerializeField] private LocalizedString statusScenarioWaitText;
        [SerializeField] private LocalizedString statusScenarioPreparingTitle;
        [SerializeField] private LocalizedString statusScenarioPreparingText;
        [SerializeField] private LocalizedString statusScenarioPreparedTitle;
        [SerializeField] private LocalizedString statusScenarioPreparedText;
        [SerializeField] private LocalizedString statusScenarioLoadingTitle;
        [SerializeField] private LocalizedString statusScenarioLoadingText;
        [SerializeField] private LocalizedString statusScenarioLoadedTitle;
        [SerializeField] private LocalizedString statusScenarioLoadedText;
        [SerializeField] private LocalizedString statusScenarioStartTitle;
        [SerializeField] private LocalizedString statusScenarioStartText;
        [SerializeField] private LocalizedString statusScenarioPauseTitle;
        [SerializeField] private LocalizedString statusScenarioPauseText;
        [SerializeField] private LocalizedString statusScenarioContinueTitle;
        [SerializeField] private LocalizedString statusScenarioContinueText;
        [SerializeField] private LocalizedString statusScenarioStopTitle;
        [SerializeField] private LocalizedString statusScenarioStopText;
        [SerializeField] private LocalizedString statusPopupConnectionTitle;
        [SerializeField] private LocalizedString statusPopupConnectionText;
        [SerializeField] private LocalizedString statusPopupLeaveSessionTitle;
        [SerializeField] private LocalizedString statusPopupLeaveSessionText;

        /// <summary>
        /// statusBar is switched off when the state is STARTING or LOADED_SCENARIO, and no state in
        /// this class switches it back on.
        /// </summary>
        [Header("Interface Components")]
        [SerializeField] private FadeableElement statusWindow;
        [SerializeField] private TMP_Text statusTitle;
        [SerializeField] private TMP_Text statusText;
        [SerializeField] private GameObject statusBar;
        [SerializeField] private Image statusProgressBar;
        [SerializeField] private TMP_Text statusProgressText;

        [Header("Managers")]
        [SerializeField] private ExploreMenuManager _exploreMenuManager;
        [SerializeField] private Auth0LoginManager _loginManager;

        /// <summary>
        /// Seconds StatusWindowHideTimer waits before it disables statusWindow; with the default of
        /// 3, a window shown at t=0 is hidden at t=3.
        /// </summary>
        [Header("Timings")]
        [SerializeField] private float hideStatusBarAfterSeconds = 3f;

        /// <summary>
        /// onLeftRoom does not fire when OnLeftRoom redirects to login. onGuideLeftRoom fires on
        /// popup confirm, or at once if there is no popup. onLeaveSession fires from
        /// OnBackConfirmed.
        /// </summary>
        [Header("Explore Status Events")]
        [SerializeField] private UnityEvent onLeftRoom;
        [SerializeField] private UnityEvent onGuideLeftRoom;
        [SerializeField] private UnityEvent onLeaveSession;
        [SerializeField] private UnityEvent onDisconnect;

        private ContentSceneLoader _contentSceneLoader;
        #endregion

        #region Unity Events
        /// <summary>
        /// All handlers are subscribed before the current state is applied, so later state changes
        /// are caught. The direct call shows the state that was already in effect while this
        /// component was disabled.
        /// </summary>
        private void OnEnable() {
            EchoExplore.multiplayer.LeftRoom += OnLeftRoom;
            EchoExplore.multiplayer.GuideLeftRoom += OnGuideLeftRoom;
            EchoExplore.multiplayer.Disconnected += OnDisconnected;
            EchoExplore.ExploreStateChanged += OnExploreStateChanged;
            _exploreMenuManager.onReturnHome += OnBackButtonPressed;

            OnExploreStateChanged(EchoExplore.CurrentState);
        }

        private void OnDisable() {
            EchoExplore.multiplayer.LeftRoom -= OnLeftRoom;
            EchoExplore.multiplayer.GuideLeftRoom -= OnGuideLeftRoom;
            EchoExplore.multiplayer.Disconnected -= OnDisconnected;
            EchoExplore.ExploreStateChanged -= OnExploreStateChanged;

            // Unity's overloaded bool is false for a destroyed manager, so this check skips
            // unsubscribing when the manager was torn down first.
            if (_exploreMenuManager) {
                _exploreMenuManager.onReturnHome -= OnBackButtonPressed;
            }
        }
        #endregion

        #region Multiplayer Handling
        private void OnLeftRoom() {
            // A registered user who is no longer logged in is sent to the login page, and the
            // cloud connection is closed once ready. In that case onLeftRoom is not raised.
            if (EchoExplore.UserType == ExploreUserType.REGISTERED && _loginManager.LoginState != LoginState.stateLoggedIn) {
                _exploreMenuManager.OpenPageByName("[Login]");
                EchoExplore.multiplayer.DisconnectFromCloudServerWhenReady();
                return;
            }

            onLeftRoom?.Invoke();
        }

        private void OnDisconnected() {
            onDisconnect?.Invoke();
        }

        /// <summary>
        /// Triggered when the guide leaves the room.
        /// </summary>
        private void OnGuideLeftRoom() {
            // The confirm handler is added with += on every guide departure. Without a default
            // popup the departure is confirmed straight away.
            if (_exploreMenuManager.defaultPopup) {
                _exploreMenuManager.defaultPopup.OpenWithLocalizedText(statusPopupConnectionTitle, statusPopupConnectionText, false);
                _exploreMenuManager.defaultPopup.onButtonConfirm += ConfirmOnGuideLeftRoom;
            } else {
                ConfirmOnGuideLeftRoom();
            }
        }

        private void ConfirmOnGuideLeftRoom() {
            onGuideLeftRoom?.Invoke();
        }

        /// <summary>
        /// Sets the text and display for the status window based on the given <paramref name="state"/>.<br/>
        /// Updates the display to be hidden or not depending on the state.
        /// </summary>
        /// <param name="state">The current explore state to update the status for.</param>
        private void OnExploreStateChanged(ExploreState state) {
            // If statusText is missing or destroyed, the whole state update is skipped, including
            // the window toggles and any hide timer.
            if (statusText == null) {
                return;
            }

            // Example: PLAYING_SCENARIO shows the window with the start strings, and a timer hides
            // it after hideStatusBarAfterSeconds. PREPARING_SCENARIO only hides the window and
            // keeps the old text. LOADING_SCENARIO only swaps the text, so visibility stays as the
            // earlier state left it. Any state not listed leaves the display unchanged.
            switch (state) {
                case ExploreState.STARTING:
                    statusWindow.Enable(false);
                    statusBar.SetActive(false);
                    SetStatusText(statusStartingTitle, statusStartingText);
                    break;

                case ExploreState.WAITING_FOR_CONNECTION_WITH_GUIDE:
                    statusWindow.Enable(false);
                    SetStatusText(statusConnectingTitle, statusConnectingText);
                    break;

                case ExploreState.WAITING_FOR_SCENARIO:
                    statusWindow.Enable(false);
                    SetStatusText(statusScenarioWaitTitle, statusScenarioWaitText);
                    // Timers started by earlier states keep running. Example with the default 3s:
                    // WAITING_FOR_SCENARIO at t=0, then PLAYING_SCENARIO at t=2. The first timer
                    // disables the window at t=3, one second after the play text appeared.
                    StartCoroutine(StatusWindowHideTimer());
                    break;

                case ExploreState.PREPARING_SCENARIO:
                    statusWindow.Disable(false);
                    break;

                case ExploreState.LOADING_SCENARIO:
                    SetStatusText(statusScenarioLoadingTitle, statusScenarioLoadingText);
                    break;

                case ExploreState.LOADED_SCENARIO:
                    statusWindow.Enable(false);
                    statusBar.SetActive(false);
                    SetStatusText(statusScenarioLoadedTitle, statusScenarioLoadedText);
                    StartCoroutine(StatusWindowHideTimer());
                    break;

                case ExploreState.PLAYING_SCENARIO:
                    statusWindow.Enable(false);
                    SetStatusText(statusScenarioStartTitle, statusScenarioStartText);
                    StartCoroutine(StatusWindowHideTimer());
                    break;

                case ExploreState.PAUSED_SCENARIO:
                    statusWindow.Enable(false);
                    SetStatusText(statusScenarioPauseTitle, statusScenarioPauseText);
                    StartCoroutine(StatusWindowHideTimer());
                    break;

                case ExploreState.CONTINUED_SCENARIO:
                    statusWindow.Enable(false);
                    SetStatusText(statusScenarioContinueTitle, statusScenarioContinueText);
                    StartCoroutine(StatusWindowHideTimer());
                    break;

                case ExploreState.STOPPED_SCENARIO:
                    statusWindow.Enable(false);
                    SetStatusText(statusScenarioStopTitle, statusScenarioStopText);
                    StartCoroutine(StatusWindowHideTimer());
                    break;

                default:
                    // Left explicitly blank
                    break;
            }
        }

        /// <summary>
        /// Title is set first, then the body; both labels are updated from their localized strings.
        /// </summary>
        private void SetStatusText(LocalizedString title, LocalizedString text) {
            statusTitle.SetLocalizedString(title);
            statusText.SetLocalizedString(text);
        }
        #endregion

        #region Team Session Management
        /// <summary>
        /// Triggered when the leaving an explore session (aka the back button is pressed while in the room/lobby).
        /// </summary>
        public void OnBackButtonPressed() {
            // VR mode leaves the session at once with no confirmation. Other modes open the
            // leave-session popup and leave only when the user confirms.
            if (EchoExplore.CurrentExploreMode == ExploreMode.VR) {
                OnBackConfirmed();
            } else {
                _exploreMenuManager.defaultPopup.OpenWithLocalizedText(statusPopupLeaveSessionTitle, statusPopupLeaveSessionText, true);
                _exploreMenuManager.defaultPopup.onButtonConfirm += OnBackConfirmed;
            }
        }

        /// <summary>
        /// This is called directly in VR, and otherwise as the popup's confirm handler. It only
        /// raises onLeaveSession and leaves the actual session teardown to that event's listeners.
        /// </summary>
        public void OnBackConfirmed() {
            onLeaveSession?.Invoke();
        }
        #endregion

        #region Timer Handling
        /// <summary>
        /// Hides the status window after <see cref="hideStatusBarAfterSeconds"/> seconds.
        /// </summary>
        private IEnumerator StatusWindowHideTimer() {
            // WaitForSeconds counts scaled time. A coroutine stops when its MonoBehaviour is
            // disabled, so a hide still pending at that point never runs.
            yield return new WaitForSeconds(hideStatusBarAfterSeconds);

            // The window may have been destroyed during the wait, so it is checked before it is
            // disabled.
            if (statusWindow != null) {
                statusWindow.Disable(false);
            }
        }
        #endregion
    }
}
