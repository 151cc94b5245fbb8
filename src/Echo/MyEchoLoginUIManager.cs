/*
 * This routes MyEcho login results and logout prompts through the menu manager. After login, only
 * individual accounts reach the content page; other users get a message set on SomethingWentWrong
 * and are sent to that page. Both logout methods open the same localized popup and, on confirm,
 * log out without notification before they navigate to the given page or run the given action.
 */
using Echo.Auth;
using Echo.Platform;
using UnityEngine;
using UnityEngine.Localization;

namespace Echo
{
    public class MyEchoLoginUIManager : MonoBehaviour
    {
        [Header("Localization")]
        [SerializeField]
        private LocalizedString _logoutPromptTitle;
        [SerializeField]
        private LocalizedString _defaultLogoutPromptText;

        [Header("References")]
        [SerializeField]
        private MyEchoMenuManager _menuManager;
        [SerializeField]
        private Auth0LoginManager _auth0LoginManager;

        public void OnLoginSuccess()
        {
            UserInOrganization user = MyEcho.authentication.currentUser;

            if (!user.IsIndividualAccount())
            {
                Debug.LogWarning($"Cannot open content page because user {user.username} does not have an individual account.");
                // The message is set before the page opens so it is in place when the page shows.
                SomethingWentWrong.text = "Individual account required to access content.";

                _menuManager.OpenPageByName("[SomethingWentWrong]");

                return;
            }

            _menuManager.OpenPageByName("[Content]");
        }

        public void LogoutWithPageTransitionPrompt(string pageName)
        {
            Popup defaultPopup = _menuManager.defaultPopup;

            defaultPopup.OpenWithLocalizedText(_logoutPromptTitle, _defaultLogoutPromptText, false);
            // Logout runs before the page change, and only after confirm.
            defaultPopup.onButtonConfirm += () =>
            {
                _auth0LoginManager.LogoutWithoutNotify();
                _menuManager.OpenPageByName(pageName);
            };
        }

        public void LogoutWithAction(System.Action action)
        {
            Popup defaultPopup = _menuManager.defaultPopup;

            defaultPopup.OpenWithLocalizedText(_logoutPromptTitle, _defaultLogoutPromptText, false);
            defaultPopup.onButtonConfirm += () =>
            {
                _auth0LoginManager.LogoutWithoutNotify();
                // action must be non-null; it runs after logout has completed its call.
                action.Invoke();
            };
        }
    }
}
