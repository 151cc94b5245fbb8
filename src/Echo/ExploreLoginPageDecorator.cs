/*
 * While the login page is open, this keeps the user profile visibility in step with
 * authentication. Opening the page sets the page's profile flag from whether a user is already
 * authenticated and subscribes to auth success; a success then shows the profile through the menu
 * manager. Closing the page unsubscribes and hides the profile. Close uses the page stored at
 * open, so OnPageOpen must run first.
 */
using Echo.Auth;
using UnityEngine;

namespace Echo
{
    public class ExploreLoginPageDecorator : MenuPageDecorator
    {
        private MenuPage _openedPage;
        private AuthenticationSystem _authentication;

        public override void OnPageOpen(MenuPage page)
        {
            _openedPage = page;
            _authentication = EchoExplore.authentication;

            _openedPage.showUserProfile = _authentication.HasAuthenticatedUser;

            _authentication.OnAuthSuccess += OnAuthenticationSuccess;
        }

        public override void OnPageClose(MenuPage page)
        {
            _authentication.OnAuthSuccess -= OnAuthenticationSuccess;
            _authentication = null;

            ((ExploreMenuManager)_openedPage.Manager).ToggleUserProfile(false);
            _openedPage = null;
        }

        private void OnAuthenticationSuccess(string userName)
        {
            // Guards against a success arriving after close has cleared the stored page.
            if (_openedPage == null)
            {
                return;
            }

            ((ExploreMenuManager)_openedPage.Manager).ToggleUserProfile(true);
        }
    }
}
