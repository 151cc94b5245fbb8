/*
 * Holds the inspector settings that ParameterExtensionExtensions copies onto a
 * PhotonCustomTransformView, and switches the listed colliders as local ownership is gained or
 * lost.
 */
using UnityEngine;

namespace Echo.Scenario.Extension {
    /// <summary>
    /// Represents a synchronization provider for transform components.
    /// </summary>
    public class TransformSynchronizationProvider : NetworkSynchronizationProvider {
        [Header("Settings")]
        [SerializeField]
        [Tooltip("The parts of the transform to synchronize.")]
        private TransformSynchronizationType _synchronizationType;

        [SerializeField]
        [Tooltip("Whether to synchronize the local position of the object instead of the world position.")]
        private bool _synchronizeLocalPosition = true;

        [SerializeField]
        [Tooltip("If true, the physics will be enabled when the object is available for the local player and disabled if not.")]
        private bool _enablePhysicsIfAvailable = true;

        /// <summary>
        /// Only these colliders are switched; colliders not listed here keep their state.
        /// </summary>
        [SerializeField] 
        private Collider[] _colliders;
        
        public TransformSynchronizationType SynchronizationType => _synchronizationType;
        public bool SynchronizeLocalPosition => _synchronizeLocalPosition;

        /// <summary>
        /// With _enablePhysicsIfAvailable off, ownership changes leave the colliders as they are.
        /// </summary>
        public override void OnOwnershipUnavailable() {
            if (_enablePhysicsIfAvailable) {
                EnablePhysics(false);
            }
        }

        public override void OnOwnershipAvailable() {
            if (_enablePhysicsIfAvailable) {
                EnablePhysics(true);
            }
        }

        /// <summary>
        /// A null collider array is skipped. Otherwise every listed collider gets the same state,
        /// so an unowned object stops colliding and an owned one collides again.
        /// </summary>
        private void EnablePhysics(bool value) {
            if (_colliders == null) {
                return;
            }

            foreach (Collider colliderComponent in _colliders) {
                colliderComponent.enabled = value;
            }
        }
    }
}
