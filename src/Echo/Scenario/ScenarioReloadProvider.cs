/*
 * Triggers a scenario reload from an input action or the context menu and raises a UnityEvent once
 * the reload completes. The scenario data provider is found lazily under the tagged Provider
 * object and subscribed to once. A _reloading flag blocks further requests from the moment one is
 * sent until the provider raises ScenarioReset.
 */
using static Echo.Shared.TaggedGameObjects;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.InputSystem;

#nullable enable

namespace Echo.Scenario
{
    public class ScenarioReloadProvider : MonoBehaviour
    {
        [Header("Settings")]
        [SerializeField] private InputAction _inputAction = null!;
        [SerializeField] private ScenarioReloadType _reloadType;
        private IScenarioDataProvider? _provider;
        /// <summary>
        /// True between sending a reload request and receiving ScenarioReset; repeated input during
        /// that time is ignored.
        /// </summary>
        private bool _reloading;

        [Header("Event")]
        [SerializeField] private UnityEvent _reloadedEvent = null!;

        private void OnEnable()
        {
            _inputAction.Enable();
            _inputAction.performed += OnInputActionPerformed;
        }

        private void OnDisable()
        {
            _inputAction.performed -= OnInputActionPerformed;
            _inputAction.Disable();
        }

        private void OnDestroy()
        {
            if (_provider == null)
            {
                return;
            }

            _provider.ScenarioReset -= OnScenarioReset;
        }

        [ContextMenu("Request")]
        public void Request()
        {
            if (_reloading)
            {
                return;
            }

            if (!TryRetrieveProvider())
            {
                Debug.LogError("Failed to retrieve provider when trying to trigger scenario reload.");
                return;
            }

            // When the provider reports that the scenario is not interactive, the request is
            // dropped silently and the flag stays false.
            if (!_provider!.CanInteractWithScenario())
            {
                return;
            }

            // The flag is set before the call, so a ScenarioReset raised synchronously inside
            // RequestReload still ends up clearing it. If the call throws, the flag is cleared so
            // later requests are not blocked, and the exception propagates.
            _reloading = true;
            try
            {
                _provider!.RequestReload(_reloadType);
            }
            catch
            {
                _reloading = false;
                throw;
            }
        }

        private bool TryRetrieveProvider()
        {
            if (_provider != null)
            {
                return true;
            }
            
            // The search includes inactive children. The event is subscribed only on the first
            // successful lookup, so it is never added twice, and OnDestroy removes it.
            _provider = Provider.GetComponentInChildren<IScenarioDataProvider>(true);

            if (_provider == null)
            {
                return false;
            }

            _provider.ScenarioReset += OnScenarioReset;
            return true;
        }

        private void OnScenarioReset()
        {
            _reloading = false;
            _reloadedEvent?.Invoke();
        }

        private void OnInputActionPerformed(InputAction.CallbackContext context)
        {
            Request();
        }
    }
}
