/*
 * Polls the grabbable every physics step and turns changes in its held state into ownership
 * requests. Becoming held requests ownership and being released relinquishes it. Both steps are
 * skipped while any listed input point reports an interaction in use.
 */
using Echo.Scenario.Extension;
using UnityEngine;

namespace Echo.Shared.ThirdParty.VRIF
{
    public class VRIFGrabBasedOwnershipProvider : ParameterOwnershipProvider
    {
        [Header("References")]
        [SerializeField] private BNG.Grabbable _grabbable;
        [SerializeField, Tooltip("Will not relinquish ownership when the grabbable is released" +
                                 " during an interaction using any of the input points.")]
        private VRIFGrabbableCollisionInputPoint[] _inputPoints;

        /// <summary>
        /// Starts false, so an item that is already held on the first FixedUpdate counts as newly
        /// held and requests ownership.
        /// </summary>
        private bool _wasBeingHeld = false;

        private void FixedUpdate()
        {
            bool isBeingHeld = _grabbable.BeingHeld;

            if (isBeingHeld && !_wasBeingHeld)
            {
                OnBecomingHeld();
            }
            else if (!isBeingHeld && _wasBeingHeld)
            {
                OnBeingReleased();
            }

            _wasBeingHeld = _grabbable.BeingHeld;
        }

        private void OnBecomingHeld()
        {
            // VRIFGrabbableCollisionInputProvider releases the item when an interaction starts and
            // grabs it again when it ends. Without this guard those transitions would hand
            // ownership away in the middle of an interaction.
            if (HasInteractionUsingAnyInputPoint()) return;
            RequestOwnership();
        }

        private void OnBeingReleased()
        {
            if (HasInteractionUsingAnyInputPoint()) return;
            RelinquishOwnership();
        }

        private bool HasInteractionUsingAnyInputPoint()
        {
            // A null or empty list means no interaction ever blocks ownership changes.
            if (_inputPoints == null || _inputPoints.Length == 0) return false;

            foreach (var point in _inputPoints)
            {
                if (point.IsBeingUsed) return true;
            }

            return false;
        }
    }
}
