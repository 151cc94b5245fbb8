/*
 * Lets scenario logic drive UI focus through directional input actions. Each navigation key looks
 * up the neighbouring Selectable from the current selection and only reports it through a
 * Navigating event. The selection itself changes only through OverrideState, which sets the
 * EventSystem's selected object. On enable the actions are enabled and subscribed, and the first
 * selected object is chosen after a short delay. The reset key selects that object again and
 * raises Resetting, and disabling the component raises Resetting with null.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;

namespace Echo.Scenario.InputProviders
{
    public class UIElementNavigation : ElementNavigationInputProvider
    {
        [Header("Options")]
        [SerializeField] private GameObject _firstSelectedGameObject = null;

        [Header("Events")]
        [SerializeField] private InputAction _navigateUpKey = null;
        [SerializeField] private InputAction _navigateDownKey = null;
        [SerializeField] private InputAction _navigateLeftKey = null;
        [SerializeField] private InputAction _navigateRightKey = null;

        [Header("Development")]
        [SerializeField] private InputAction _resetToFirstSelectedKey = null;
        /// <summary>
        /// Turns on the messages for each navigation step and for failed lookups; the warning about
        /// an inactive first object is logged regardless.
        /// </summary>
        [SerializeField] private bool _logNavigation = false;

        /// <summary>
        /// Copied from _firstSelectedGameObject on each enable and possibly replaced by an active
        /// sibling, so a replacement lasts until the next enable.
        /// </summary>
        private GameObject _currentFirstSelectedGameObject = null;

        private void OnEnable()
        {
            // All five actions must be assigned; each one is enabled here and disabled again in
            // OnDisable.
            _navigateUpKey.Enable();
            _navigateDownKey.Enable();
            _navigateLeftKey.Enable();
            _navigateRightKey.Enable();

            _resetToFirstSelectedKey.Enable();

            _navigateUpKey.performed += OnNavigateUp;
            _navigateDownKey.performed += OnNavigateDown;
            _navigateLeftKey.performed += OnNavigateLeft;
            _navigateRightKey.performed += OnNavigateRight;

            _resetToFirstSelectedKey.performed += OnResetToFirstSelected;

            _currentFirstSelectedGameObject = _firstSelectedGameObject;
            if (_currentFirstSelectedGameObject != null)
            {
                StartCoroutine(NavigateToFirstSelectedRoutine());
            }
        }

        private void OnDisable()
        {
            _navigateUpKey.Disable();
            _navigateDownKey.Disable();
            _navigateLeftKey.Disable();
            _navigateRightKey.Disable();

            _resetToFirstSelectedKey.Disable();

            _navigateUpKey.performed -= OnNavigateUp;
            _navigateDownKey.performed -= OnNavigateDown;
            _navigateLeftKey.performed -= OnNavigateLeft;
            _navigateRightKey.performed -= OnNavigateRight;

            _resetToFirstSelectedKey.performed -= OnResetToFirstSelected;

            // Raised with null here, whereas a reset raises it with the first selected object.
            Resetting?.Invoke(null);
        }

        public override void OverrideState(GameObject newSelectedGameObject)
        {
            // A null argument clears the selection.
            EventSystem.current.SetSelectedGameObject(newSelectedGameObject);
        }

        private void OnResetToFirstSelected(InputAction.CallbackContext context)
        {
            NavigateToFirstSelected();
        }

        private void NavigateToFirstSelected()
        {
            OverrideState(_currentFirstSelectedGameObject);
            // Listeners receive the object that was just selected, which is null when no first
            // object is set.
            Resetting?.Invoke(_currentFirstSelectedGameObject);
        }

        private void OnNavigateUp(InputAction.CallbackContext context)
        {
            // Nothing happens without a current selection, so navigation needs a first selection
            // or an earlier override.
            GameObject currentSelectedGameObject = EventSystem.current.currentSelectedGameObject;
            if (currentSelectedGameObject == null)
                return;

            // An object without a Selectable cannot be navigated from.
            var currentSelectable = currentSelectedGameObject.GetComponent<UnityEngine.UI.Selectable>();
            if (currentSelectable == null)
            {
                if (_logNavigation) Debug.LogWarning("No current selectable object found.");
                return;
            }

            // Uses the Selectable's own navigation settings to find the neighbour above.
            var newSelectable = currentSelectable.FindSelectableOnUp();
            if (newSelectable == null)
            {
                if (_logNavigation) Debug.LogWarning($"No selectable object found above {currentSelectable.gameObject.name}.");
                return;
            }

            if (_logNavigation)
                Debug.Log($"Navigating up from {currentSelectable.gameObject.name} to {newSelectable.gameObject.name}");

            GameObject newSelectedGameObject = newSelectable.gameObject;
            // This handler does not select the neighbour; the selection moves only when
            // OverrideState is called.
            NavigatingUp?.Invoke(newSelectedGameObject);
        }

        private void OnNavigateDown(InputAction.CallbackContext context)
        {
            GameObject currentSelectedGameObject = EventSystem.current.currentSelectedGameObject;
            if (currentSelectedGameObject == null)
                return;

            var currentSelectable = currentSelectedGameObject.GetComponent<UnityEngine.UI.Selectable>();
            if (currentSelectable == null)
            {
                if (_logNavigation) Debug.LogWarning("No current selectable object found.");
                return;
            }

            // Same steps as OnNavigateUp, but with the neighbour below; the left and right
            // handlers follow the same pattern.
            var newSelectable = currentSelectable.FindSelectableOnDown();
            if (newSelectable == null)
            {
                if (_logNavigation) Debug.LogWarning($"No selectable object found below {currentSelectable.gameObject.name}.");
                return;
            }

            if (_logNavigation)
                Debug.Log($"Navigating down from {currentSelectable.gameObject.name} to {newSelectable.gameObject.name}");

            GameObject newSelectedGameObject = newSelectable.gameObject;
            NavigatingDown?.Invoke(newSelectedGameObject);
        }

        private void OnNavigateLeft(InputAction.CallbackContext context)
        {
            GameObject currentSelectedGameObject = EventSystem.current.currentSelectedGameObject;
            if (currentSelectedGameObject == null)
                return;

            var currentSelectable = currentSelectedGameObject.GetComponent<UnityEngine.UI.Selectable>();
            if (currentSelectable == null)
            {
                if (_logNavigation) Debug.LogWarning("No current selectable object found.");
                return;
            }

            var newSelectable = currentSelectable.FindSelectableOnLeft();
            if (newSelectable == null)
            {
                if (_logNavigation) Debug.LogWarning($"No selectable object found to the left of {currentSelectable.gameObject.name}.");
                return;
            }

            if (_logNavigation)
                Debug.Log($"Navigating left from {currentSelectable.gameObject.name} to {newSelectable.gameObject.name}");

            GameObject newSelectedGameObject = newSelectable.gameObject;
            NavigatingLeft?.Invoke(newSelectedGameObject);
        }

        private void OnNavigateRight(InputAction.CallbackContext context)
        {
            GameObject currentSelectedGameObject = EventSystem.current.currentSelectedGameObject;
            if (currentSelectedGameObject == null)
                return;

            var currentSelectable = currentSelectedGameObject.GetComponent<UnityEngine.UI.Selectable>();
            if (currentSelectable == null)
            {
                if (_logNavigation) Debug.LogWarning("No current selectable object found.");
                return;
            }

            var newSelectable = currentSelectable.FindSelectableOnRight();
            if (newSelectable == null)
            {
                if (_logNavigation) Debug.LogWarning($"No selectable object found to the right of {currentSelectable.gameObject.name}.");
                return;
            }

            if (_logNavigation)
                Debug.Log($"Navigating right from {currentSelectable.gameObject.name} to {newSelectable.gameObject.name}");

            GameObject newSelectedGameObject = newSelectable.gameObject;
            NavigatingRight?.Invoke(newSelectedGameObject);
        }

        // Wait two physics steps before selecting the first selected game object after enabling, as the event system can take a frame to update
        private IEnumerator NavigateToFirstSelectedRoutine()
        {
            // With a fixed timestep of 0.02 s this waits 0.04 s of scaled time, so a time scale of
            // zero holds the selection back.
            yield return new WaitForSeconds(Time.fixedDeltaTime * 2);

            if (_logNavigation)
                Debug.Log($"Navigating to first selected game object {_currentFirstSelectedGameObject.name}.");

            // activeSelf checks only the object's own flag, not those of its parents.
            if (!_currentFirstSelectedGameObject.activeSelf)
            {
                Debug.LogWarning($"First selected game object {_currentFirstSelectedGameObject.name} is not active. Trying to select next active game object.");
                Transform currentTransform = _currentFirstSelectedGameObject.transform;
                Transform firstActiveSibling = TransformUtility.GetFirstActiveSibling(currentTransform);
                // If the lookup returns the same transform, the inactive object is kept and
                // selected anyway.
                if (currentTransform != firstActiveSibling)
                {
                    _currentFirstSelectedGameObject = firstActiveSibling.gameObject;
                    Debug.Log($"New first selected game object is {_currentFirstSelectedGameObject.name}.");
                }
            }
            NavigateToFirstSelected();
        }
    }
}
