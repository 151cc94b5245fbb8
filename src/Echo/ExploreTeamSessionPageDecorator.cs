/*
 * While this page is open, back navigation calls the team session status UI's back handler;
 * closing the page resets the override.
 */
using UnityEngine;

namespace Echo
{
    public class ExploreTeamSessionPageDecorator : MenuPageDecorator
    {
        [SerializeField]
        private ExploreTeamSessionStatusUI _statusUI;

        public override void OnPageOpen(MenuPage page)
        {
            ((ExploreMenuManager)page.Manager).AddPreviousPageOverride(_statusUI.OnBackButtonPressed);
        }

        public override void OnPageClose(MenuPage page)
        {
            ((ExploreMenuManager)page.Manager).ResetPreviousPageOverride();
        }
    }
}
