/*
 * While the page is open, this replaces the menu manager's back navigation with its own handler.
 * In VR mode it ends the session and goes back at once. In other modes it first shows a localized
 * confirm popup, and only on confirm does it end the session through the status UI, drop the
 * override and return to the previous page. The manager captured in OnPageOpen is the one the back
 * handler uses later; a different manager at close only logs a warning.
 */
using Echo.Scenario;
using UnityEngine;
using UnityEngine.Localization;

namespace Echo
{
    public class ExploreConversationalSessionPageDecorator : MenuPageDecorator
    {
        [SerializeField]
        private ExploreConversationalSessionStatusUI _statusUI;

        private ExploreMenuManager _openedManager;

        public override void OnPageOpen(MenuPage page)
        {
            // Stored so that OnPreviousPage and OnBackConfirmed act on the same manager that
            // received the override.
            _openedManager = (ExploreMenuManager)page.Manager;
            _openedManager.AddPreviousPageOverride(OnPreviousPage);
        }

        public override void OnPageClose(MenuPage page)
        {
            ExploreMenuManager menuManager = (ExploreMenuManager)page.Manager;

            if (menuManager != _openedManager)
            {
                Debug.LogWarning(
                    $"Menu manager mismatch on page close. Expected {_openedManager}, got {menuManager}."
                );
            }

            // The reset goes to the manager passed in now, even when it differs from the stored
            // one.
            menuManager.ResetPreviousPageOverride();
        }

        private void OnPreviousPage()
        {
            if (EchoExplore.CurrentExploreMode == ExploreMode.VR)
            {
                OnBackConfirmed();

                return;
            }

            LocalizedString titleString = _statusUI.StatusPopupLeaveSessionTitle;
            LocalizedString textString = _statusUI.StatusPopupLeaveSessionText;

            _openedManager.defaultPopup.OpenWithLocalizedText(titleString, textString, true);

            // Session cleanup and navigation wait for the popup's confirm button; cancelling
            // leaves the session running.
            _openedManager.defaultPopup.onButtonConfirm += OnBackConfirmed;
        }

        private void OnBackConfirmed()
        {
            _statusUI.OnBackConfirmed();
            // The override is cleared first so that the PreviousPage call below runs the manager's
            // own back step instead of landing in OnPreviousPage again.
            _openedManager.ResetPreviousPageOverride();
            _openedManager.PreviousPage();
        }
    }
}
