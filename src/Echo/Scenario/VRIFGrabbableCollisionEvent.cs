/*
 * Raises UnityEvents when a held Grabbable's collider enters or leaves the area reported by a
 * CollisionStateProvider. Only one collider is tracked at a time: further entries are ignored
 * until the tracked one exits, and exits of other colliders are ignored. The provider's events are
 * subscribed only while this component is enabled.
 */
using BNG;
using Echo.Shared;
using UnityEngine;
using UnityEngine.Events;

namespace Echo.Scenario
{
	public class VRIFGrabbableCollisionEvent : MonoBehaviour
	{
		[Header("References")]
		[SerializeField]
		private CollisionStateProvider _stateProvider;

		[Header("Events")]
		[SerializeField]
		private UnityEvent _collisionEnter;
		[SerializeField]
		private UnityEvent _collisionExit;
		
		private Optional<Collider> _enteredCollider;
		
		private void OnEnable()
		{
			_stateProvider.ColliderEntered += OnColliderEntered;
			_stateProvider.ColliderExited += OnColliderExited;
		}

		private void OnDisable()
		{
			_stateProvider.ColliderEntered -= OnColliderEntered;
			_stateProvider.ColliderExited -= OnColliderExited;
		}
		
		private void OnColliderEntered(Collider other)
		{
			if (_enteredCollider.HasValue)
			{
				return;
			}
			
			if (!other.TryGetComponent<Grabbable>(out var grabbable))
			{
				return;
			}

			// Being held is checked only on entry, so a grabbable released inside still raises the
			// exit event when it leaves.
			if (!grabbable.BeingHeld)
			{
				return;
			}

			_enteredCollider = other;
			_collisionEnter?.Invoke();
		}

		private void OnColliderExited(Collider other)
		{
			if (!_enteredCollider.HasValue || _enteredCollider.Value != other)
			{
				return;
			}
			
			// Clearing the tracked collider lets the next held grabbable raise the enter event
			// again.
			_enteredCollider = default;
			_collisionExit?.Invoke();
		}
	}
}
