/*
 * Gives a snap zone's held item an outline while the snap zone is the closest grabbable. It
 * borrows the item's VRIFGrabbableCollisionOutline. The outline turns the unremovable colour when
 * the zone forbids removal or the item is a blocked extended grabbable. It is hidden on grab and
 * when the zone is no longer closest, and shown again on release only while the zone is still
 * closest.
 */
using UnityEngine;

namespace Echo.Shared.ThirdParty.VRIF
{
    public class VRIFSnapZoneCollisionOutline : BNG.GrabbableEvents
    {
        [Header("Settings")]
        [SerializeField] private Color _unremovableColor = Color.red;
        [SerializeField] private Color _selectionColor = Color.yellow;

        private BNG.SnapZone _snapZone;

        /// <summary>
        /// Holds the outline of the item seen when the zone last became closest. The grab, release
        /// and no-longer-closest handlers act on it.
        /// </summary>
        private Optional<VRIFGrabbableCollisionOutline> _outlineOfHeldItem;
        private bool _isClosestGrabbableSnapZone = false;

        protected override void Awake()
        {
            base.Awake();
            _snapZone = GetComponent<BNG.SnapZone>();
        }

        public override void OnGrab(BNG.Grabber grabber)
        {
            // Nothing has been outlined yet when the zone has never become closest with an item in
            // it.
            if (!_outlineOfHeldItem.HasValue) return;

            _outlineOfHeldItem.Value.Component.enabled = false;
            _outlineOfHeldItem.Value.Component.OutlineColor = _selectionColor;
        }

        public override void OnRelease()
        {
            if (!_outlineOfHeldItem.HasValue) return;

            // The outline stays visible after a release only while this snap zone is still the
            // closest grabbable.
            _outlineOfHeldItem.Value.Component.enabled = _isClosestGrabbableSnapZone;

            if (!_outlineOfHeldItem.Value.Component.enabled)
            {
                _outlineOfHeldItem.Value.Component.OutlineColor = _selectionColor;
            }
        }

        public override void OnBecomesClosestGrabbable(BNG.ControllerHand touchingHand)
        {
            var heldItem = _snapZone.HeldItem;
            if (heldItem == null) return;

            var outlineOfItem = heldItem.GetComponent<VRIFGrabbableCollisionOutline>();
            if (outlineOfItem == null)
            {
                Debug.Log($"No outline component found on {heldItem.name}. No outline will be shown.");
                return;
            }

            // The item's current colour is saved as the selection colour so it can be restored
            // after the unremovable colour has been applied.
            _selectionColor = outlineOfItem.Component.OutlineColor;
            _outlineOfHeldItem = outlineOfItem;
            _outlineOfHeldItem.Value.Component.enabled = true;

            // && binds tighter than ||, so the colour applies when removal is forbidden, or when
            // the held item is an extended grabbable blocked by its flag or its constraints.
            if (!_snapZone.CanRemoveItem
             || heldItem is VRIFExtendedGrabbable extendedGrabbable
                && (!extendedGrabbable.canBeGrabbed || extendedGrabbable.CheckConstraints()))
            {
                _outlineOfHeldItem.Value.Component.OutlineColor = _unremovableColor;
            }

            _isClosestGrabbableSnapZone = true;
        }

        public override void OnNoLongerClosestGrabbable(BNG.ControllerHand touchingHand)
        {
            if (_outlineOfHeldItem.HasValue)
            {
                _outlineOfHeldItem.Value.Component.enabled = false;
                _outlineOfHeldItem.Value.Component.OutlineColor = _selectionColor;
            }

            _isClosestGrabbableSnapZone = false;
        }
    }
}
