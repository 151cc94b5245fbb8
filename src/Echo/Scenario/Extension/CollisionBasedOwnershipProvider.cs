/*
 * Turns collider enter and exit notices from a serialized state provider into ownership requests
 * and releases, tracking one collider at a time. Subscribing in OnEnable and unsubscribing in
 * OnDisable means a disabled component stops reacting. Entry records the first accepted collider
 * and requests ownership, and exit relinquishes ownership only when that same collider leaves.
 */
using UnityEngine;

namespace Echo.Scenario.Extension {
    /// <summary>
    /// An ownership provider that checks for collisions with another object to determine whether to request ownership.
    /// </summary>
    public abstract class CollisionBasedOwnershipProvider : ParameterOwnershipProvider {
        [SerializeField]
        private CollisionStateProvider _stateProvider;

        private Collider _enteredCollider;
        private bool _isColliding;

        protected abstract bool CanCollideWith(Collider other);

        private void OnEnable() {
            _stateProvider.ColliderEntered += OnColliderEntered;
            _stateProvider.ColliderExited += OnColliderExited;
        }

        private void OnDisable() {
            _stateProvider.ColliderEntered -= OnColliderEntered;
            _stateProvider.ColliderExited -= OnColliderExited;
        }

        /// <summary>
        /// While a collider is already tracked, later entries are ignored, so a second overlapping
        /// object can neither replace it nor fire a second request.
        /// </summary>
        private void OnColliderEntered(Collider other) {
            if (_isColliding) {
                return;
            }

            if(!CanCollideWith(other)) {
                return;
            }

            _enteredCollider = other;
            _isColliding = true;

            RequestOwnership();
        }

        private void OnColliderExited(Collider other) {
            if(!_isColliding) {
                return;
            }

            if (_enteredCollider != other) {
                return;
            }

            _enteredCollider = null;
            _isColliding = false;

            RelinquishOwnership();
        }
    }
}
