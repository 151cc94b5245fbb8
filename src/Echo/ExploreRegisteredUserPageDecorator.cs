/*
 * While this page is open, back navigation shows the login manager's logout confirmation popup
 * instead of leaving; closing the page resets the override.
 */
using Echo.Auth;
using UnityEngine;

namespace Echo
{
    public class ExploreRegisteredUserPageDecorator : MenuPageDecorator
    {
        [SerializeField]
        private Auth0LoginManager _loginManager;

        public override void OnPageOpen(MenuPage page)
        {
            ((ExploreMenuManager)page.Manager).AddPreviousPageOverride(_loginManager.ShowLogOutConfirmationPopUp);
        }

        public override void OnPageClose(MenuPage page)
        {
            ((ExploreMenuManager)page.Manager).ResetPreviousPageOverride();
        }
    }
}
