using System;
using Echo.Scenario.InputProviders;
using UnityEngine;
using UnityEngine.Events;

namespace Echo.Scenario
{
    /// <summary>
    /// Base for components that detect collisions themselves. Subclasses report changes through the
    /// protected On* methods, and this class forwards them to listeners and logs them.
    /// </summary>
    public abstract class CollisionStateProvider : ParameterInputProvider
    {
        [Header("Debug")]
        [SerializeField] private bool _logCollisions;

        [Header("Events")]
        public CollisionEvent CollisionStateChanged;
        public CollisionEnterEvent CollisionEnter;
        public CollisionExitEvent CollisionExit;

        /// <summary>
        /// These plain delegates are not serialized by Unity, so they can only be subscribed from
        /// code, unlike the UnityEvents above.
        /// </summary>
        public Action<Collider> ColliderEntered;
        public Action<Collider> ColliderExited;
        
        public CollisionState CurrentState { get; private set; }

        /// <summary>
        /// Can be invoked by inheritors to notify listeners that the <see cref="CollisionState"/> of the collider has changed.
        /// </summary>
        /// <param name="newState">The new <see cref="CollisionState"/> of the collider.</param>
        protected void OnCollisionStateChanged(CollisionState newState)
        {
            // Enter and exit events fire before CurrentState is updated, so their listeners still
            // read the previous state. Repeating the same state fires the events again.
            switch (newState)
            {
                case CollisionState.None:
                    CollisionExit?.Invoke();
                    break;
                case CollisionState.Colliding:
                    CollisionEnter?.Invoke();
                    break;
            }
            
            CurrentState = newState;
            
            if (_logCollisions)
                Debug.Log($"[{nameof(CollisionStateProvider)}] Collision state changed to {newState}");
            
            // Raised last, so listeners here already see CurrentState equal to newState.
            CollisionStateChanged?.Invoke(newState);
        }

        /// <summary>
        /// Can be invoked by inheritors to notify listeners that a <see cref="Collider"/> has entered into collision with the collider.
        /// </summary>
        protected void OnColliderEntered(Collider other)
        {
            if (_logCollisions)
                Debug.Log($"[{nameof(CollisionStateProvider)}] {nameof(Collider)} entered: {other.name}");
            
            ColliderEntered?.Invoke(other);
        }

        /// <summary>
        /// Can be invoked by inheritors to notify listeners that a <see cref="Collider"/> has exited collision with the collider.
        /// </summary>
        protected void OnColliderExited(Collider other)
        {
            if (_logCollisions)
                Debug.Log($"[{nameof(CollisionStateProvider)}] {nameof(Collider)} exited: {other.name}");
            
            ColliderExited?.Invoke(other);
        }

        /// <summary>
        /// Serializable concrete subclasses let these events be shown and wired in the inspector.
        /// </summary>
        [Serializable]
        public class CollisionEvent : UnityEvent<CollisionState> { }
        [Serializable]
        public class CollisionEnterEvent : UnityEvent { }
        [Serializable]
        public class CollisionExitEvent : UnityEvent { }
	}
}
