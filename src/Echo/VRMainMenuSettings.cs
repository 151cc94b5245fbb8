/*
 * Adds a movement choice to the menu settings for VR. Start runs the base setup and then shows the
 * locomotion manager's current mode in the dropdown, and SetMovementFromDropdown switches the
 * manager to the mode picked.
 */
using UnityEngine;
using TMPro;
using BNG;

namespace Echo
{
    public class VRMainMenuSettings : MainMenuSettings
    {
        [Header("Movement Settings")]
        [SerializeField] private TMP_Dropdown movementDropdown;
        [SerializeField] private LocomotionManager locomotionManager;

        protected override void Start()
        {
            base.Start();
            LoadMovementSetting();
        }

        private void LoadMovementSetting()
        {
            // The dropdown order is 0 for teleport and 1 for smooth locomotion; any other mode
            // leaves the dropdown as it was.
            switch (locomotionManager.SelectedLocomotion)
            {
                case LocomotionType.Teleport: movementDropdown.value = 0; break;
                case LocomotionType.SmoothLocomotion: movementDropdown.value = 1; break;
            }
        }

        public void SetMovementFromDropdown(int index) {
            if (locomotionManager != null)
            {
                // Teleport is the fallback, so an index other than 0 or 1 selects it.
                LocomotionType newMode = LocomotionType.Teleport;

                switch (index)
                {
                    case 0: newMode = LocomotionType.Teleport; break;
                    case 1: newMode = LocomotionType.SmoothLocomotion; break;
                }

                Debug.Log($"Changing locomotion to: {newMode}");
                locomotionManager.ChangeLocomotion(newMode, true);
            }
        }
    }
}
