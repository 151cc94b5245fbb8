/*
 * Handles guest and regular logout requests for the explore menu. Each request ends in a logout
 * without notification, followed by opening a named page or running a caller's action. In VR mode
 * the logout runs immediately with no prompt. Otherwise the menu's default popup asks first, and
 * the local confirm function is added to its confirm event.
 */
using System;
using Echo.Auth;
using UnityEngine;
using UnityEngine.Localization;


namespace Echo.UI
{
    public class ExploreLoginUIManager : MonoBehaviour
    {
        [Header("Localization")]
        [SerializeField]
        private LocalizedString _logoutPromptTitle;
        [SerializeField]
        private LocalizedString _logoutAsGuestPromptText;
        [SerializeField]
        private LocalizedString _defaultLogoutPromptText;

        [Header("References")]
        [SerializeField]
        private ExploreMenuManager _menuManager;
        [SerializeField]
        private Auth0LoginManager _auth0LoginManager;



        public void LogoutAsGuestWithPageTransitionPrompt(string pageName)
        {
            // The local function declared below can be called here, because C# local functions are
            // usable before their declaration.
            if ((EchoExplore.CurrentExploreMode == ExploreMode.VR))
            {
                LogoutAsGuestConfirm();
                return;
            }

            Popup popup = _menuManager.defaultPopup;
            // Guest logout uses its own prompt text; the other two methods share the default
            // prompt text.
            popup.OpenWithLocalizedText(_logoutPromptTitle, _logoutAsGuestPromptText, true);
            popup.onButtonConfirm += LogoutAsGuestConfirm;

            // Captures pageName, so each added handler opens the page requested by that call.
            void LogoutAsGuestConfirm()
            {
                _auth0LoginManager.LogoutWithoutNotify();
                _menuManager.OpenPageByName(pageName);
            }
        }


        public void LogoutWithPageTransitionPrompt(string pageName)
        {
            if ((EchoExplore.CurrentExploreMode == ExploreMode.VR))
            {
                LogoutConfirm();
                return;
            }

            Popup popup = _menuManager.defaultPopup;
            popup.OpenWithLocalizedText(_logoutPromptTitle, _defaultLogoutPromptText, true);
            popup.onButtonConfirm += LogoutConfirm;

            void LogoutConfirm()
            {
                _auth0LoginManager.LogoutWithoutNotify();
                _menuManager.OpenPageByName(pageName);
            }
        }


        public void LogoutWithAction(Action action)
        {
            if ((EchoExplore.CurrentExploreMode == ExploreMode.VR))
            {
                LogoutConfirm();
                return;
            }

            Popup popup = _menuManager.defaultPopup;
            popup.OpenWithLocalizedText(_logoutPromptTitle, _defaultLogoutPromptText, true);
            popup.onButtonConfirm += LogoutConfirm;

            void LogoutConfirm()
            {
                _auth0LoginManager.LogoutWithoutNotify();
                // action must be non-null, because Invoke on null throws; it runs only after the
                // logout.
                action.Invoke();
            }
        }
    }
}
