/*
 * Reports whether this object touches anything outside its own hierarchy. Physics collisions and
 * trigger overlaps both feed the same CollisionStateProvider state and the same collider enter and
 * exit callbacks.
 */
using UnityEngine;

namespace Echo.Scenario.InputProviders
{
    public class RigidbodyCollisionStateProvider : CollisionStateProvider
    {
        [Header("Settings")]
        [SerializeField]
        [Tooltip("Whether collisions with game objects with the same root object should be ignored.")]
        private bool _ignoreSelfCollisions = true;

        private Transform _root;

        private void Awake()
        {
            // Cached once. With _ignoreSelfCollisions on, any contact whose root transform matches
            // this one is dropped, so parts of the same rig never count.
            _root = transform.root;
        }

        private void OnDisable()
        {
            // trigger none state when disabled/destroyed
            if (CurrentState == CollisionState.Colliding)
                OnCollisionStateChanged(CollisionState.None);
        }

        private void OnCollisionEnter(Collision other)
        {
            if (_ignoreSelfCollisions && _root == other.transform.root)
                return;

            // The state change is reported before the collider, so state listeners update first.
            OnCollisionStateChanged(CollisionState.Colliding);
            OnColliderEntered(other.collider);
        }

        private void OnCollisionExit(Collision other)
        {
            if (_ignoreSelfCollisions && _root == other.transform.root)
                return;

            OnCollisionStateChanged(CollisionState.None);
            OnColliderExited(other.collider);
        }

        private void OnTriggerEnter(Collider other)
        {
            if (_ignoreSelfCollisions && _root == other.transform.root)
                return;

            OnCollisionStateChanged(CollisionState.Colliding);
            OnColliderEntered(other);
        }

        private void OnTriggerExit(Collider other)
        {
            if (_ignoreSelfCollisions && _root == other.transform.root)
                return;

            OnCollisionStateChanged(CollisionState.None);
            OnColliderExited(other);
        }
    }
}
