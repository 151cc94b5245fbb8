/*
 * Opens and closes the popup each time the bound input action is performed, and enables that
 * action only while this component is enabled.
 */
using UnityEngine.InputSystem;
using UnityEngine;

namespace Echo
{
    /// <summary>
    /// This script is used to trigger the main menu popup.
    /// </summary>
    public class MainMenuPopup : Popup
    {
        [SerializeField] private InputActionProperty menuAction;

        /// <summary>
        /// Holds the open state this toggle last set, kept apart from Popup.IsOpened. If the popup
        /// is closed by other means, the next press only resets this flag, and the press after that
        /// reopens it.
        /// </summary>
        private bool _inMenu = false;

        protected virtual void OnEnable() {
            menuAction.action.Enable();
            menuAction.action.performed += OnMenuActionPerformed;
        }

        protected virtual void OnDisable() {
            menuAction.action.performed -= OnMenuActionPerformed;
            menuAction.action.Disable();
        }

        private void OnMenuActionPerformed(InputAction.CallbackContext context) {
            if (_inMenu) {
                Close();
                _inMenu = false;
            }
            else {
                Open();
                _inMenu = true;
            }
        }
    }
}
