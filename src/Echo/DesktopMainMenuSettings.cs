/*
 * Keeps a movement dropdown on the desktop main menu in step with the player's desktop controller.
 * On start the dropdown shows the controller's current controls, and choosing an entry overrides
 * the controller's controls. Both directions find the controller on the tagged player object at
 * call time and stop with an error if it is missing.
 */
using Echo.Shared.Player;
using TMPro;
using UnityEngine;

namespace Echo {
    /// <summary>
    /// Manages desktop menu settings, including movement control.
    /// </summary>
	public class DesktopMainMenuSettings : MainMenuSettings
	{
		[SerializeField] private TMP_Dropdown _movementDropdown;
		
        protected override void Start() {
            base.Start();
            
            // Without an assigned dropdown, the menu keeps only the base settings behaviour.
            if (_movementDropdown != null) {
                SetDropdownValueFromPlayerController();
            }
        }

        public void OnMovementDropdownValueChanged(int value) {
			IDesktopPlayerController playerController = Shared.TaggedGameObjects.Player.GetComponent<IDesktopPlayerController>(true);
            
            if (playerController == null) {
				Debug.LogError($"{nameof(IDesktopPlayerController)} not found on player object.", this);				
                return;
            }
            
			// The dropdown index is read as the private enum, so entry 0 selects keyboard and
			// mouse and entry 1 selects mouse camera drag; any other index changes nothing.
			switch ((DesktopMovementType)value) {
				case DesktopMovementType.WASD:
					playerController.OverrideDesktopControls(Shared.Player.DesktopPlayerControls.KEYBOARD_AND_MOUSE);
					break;
				
				case DesktopMovementType.MOUSE_DRAG_NO_MOVEMENT:
					playerController.OverrideDesktopControls(Shared.Player.DesktopPlayerControls.MOUSE_CAMERA_DRAG);
					break;				
			}
		}
		
		private void SetDropdownValueFromPlayerController() {
			IDesktopPlayerController playerController = Shared.TaggedGameObjects.Player.GetComponent<IDesktopPlayerController>(true);
            
			if (playerController == null) {
				Debug.LogError($"{nameof(IDesktopPlayerController)} not found on player object.", this);
				return;
			}
            
			switch (playerController.Controls) {
				case Shared.Player.DesktopPlayerControls.KEYBOARD_AND_MOUSE:
					// Setting the value without notify keeps the dropdown's change listeners from
					// firing and reapplying the same controls.
					_movementDropdown.SetValueWithoutNotify((int)DesktopMovementType.WASD);
					break;
				
				case Shared.Player.DesktopPlayerControls.MOUSE_CAMERA_DRAG:
					_movementDropdown.SetValueWithoutNotify((int)DesktopMovementType.MOUSE_DRAG_NO_MOVEMENT);
					break;
			}
		}

        /// <summary>
        /// The default movement modes that can be used when desktop mode is active.
        /// </summary>		
		private enum DesktopMovementType {
			WASD,
			MOUSE_DRAG_NO_MOVEMENT
		}
    }    
}
