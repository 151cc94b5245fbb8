/*
 * Asks the user to confirm a logout through the menu's shared default popup. On confirm, it logs
 * out through the login manager without notification and then either opens a named page or runs a
 * caller-supplied action.
 */
using System;
using Echo.Auth;
using UnityEngine;
using UnityEngine.Localization;

namespace Echo.Create.UI
{
    public class CreateLoginUIManager : MonoBehaviour
    {
        [Header("Localization")]
        [SerializeField]
        private LocalizedString _logoutPromptTitle;
        [SerializeField]
        private LocalizedString _defaultLogoutPromptText;

        [Header("References")]
        [SerializeField]
        private CreateMenuManager _menuManager;
        [SerializeField]
        private Auth0LoginManager _auth0LoginManager;



        public void LogoutWithPageTransitionPrompt(string pageName)
        {
            Popup popup = _menuManager.defaultPopup;
            popup.OpenWithLocalizedText(_logoutPromptTitle, _defaultLogoutPromptText, false);
            // The lambda captures pageName, so each call adds a confirm handler for its own target
            // page.
            popup.onButtonConfirm += () =>
            {
                _auth0LoginManager.LogoutWithoutNotify();
                _menuManager.OpenPageByName(pageName);
            };
        }


        public void LogoutWithAction(Action action)
        {
            Popup popup = _menuManager.defaultPopup;
            popup.OpenWithLocalizedText(_logoutPromptTitle, _defaultLogoutPromptText, false);
            popup.onButtonConfirm += () =>
            {
                _auth0LoginManager.LogoutWithoutNotify();
                // action must be non-null, because Invoke on null throws; it runs only after the
                // logout.
                action.Invoke();
            };
        }
    }
}
