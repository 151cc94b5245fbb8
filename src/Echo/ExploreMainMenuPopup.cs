/*
 * Extends the menu-action popup with leave, resume and logout handling for an explore session.
 * Button listeners are attached in OnEnable after the base class enables its input action, and
 * removed in OnDisable, so clicks only reach this object while it is enabled. Resume just raises
 * Resumed for a subscriber to act on. Leave and logout branch on EchoExplore.SessionType and on
 * whether scenario scenes are loaded or loading.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace Echo
{
    public class ExploreMainMenuPopup : MainMenuPopup
    {
        [Header("References")]
        [SerializeField] private Button _leaveButton;
        [SerializeField] private Button _resumeButton;
        [SerializeField] private ExploreMenuManager _exploreMenuManager;
        [SerializeField] private UI.ExploreLoginUIManager _loginManager;

        public event Action Resumed;

        protected override void OnEnable() {
            base.OnEnable();
            _leaveButton.onClick.AddListener(OnLeaveButtonClicked);
            _resumeButton.onClick.AddListener(OnResumeButtonClicked);
        }

        protected override void OnDisable() {
            base.OnDisable();
            _leaveButton.onClick.RemoveListener(OnLeaveButtonClicked);
            _resumeButton.onClick.RemoveListener(OnResumeButtonClicked);
        }

        private void OnResumeButtonClicked() {
            Resumed?.Invoke();
        }

        /// <summary>
        /// With scenario scenes loaded or loading, an individual session logs out with the
        /// "[LoadingScreen]" prompt, and a team session logs out passing the guide-disconnect
        /// method as the action. Session types other than these two do nothing. Outside a scenario
        /// the "[Login]" prompt is used.
        /// </summary>
        public void OnLogoutButtonClicked()
        {
            if (EchoExplore.HasLoadedOrIsLoadingScenarioScenes)
            {
                switch (EchoExplore.SessionType)
                {
                    case ExploreSessionType.INDIVIDUAL:
                        _loginManager.LogoutWithPageTransitionPrompt("[LoadingScreen]");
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

        private void OnLeaveButtonClicked()
        {
            LeaveScenario();
        }

        /// <summary>
        /// An individual session steps the menu manager back one page, while a team session ends
        /// the connection with the guide instead. Other session types leave everything unchanged.
        /// </summary>
        private void LeaveScenario()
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
    }
}
