/*
 * Reports a snap zone's occupancy as a physical XR interaction. Snapping an item in raises Started
 * then Performed, and detaching it raises Ended. Overrides are ignored. The default override state
 * is Performed when the zone holds an item or has a starting item, and Ended otherwise.
 */
using Echo.Scenario.InputProviders;
using UnityEngine;
using UnityEngine.Events;

namespace Echo.Shared.ThirdParty.VRIF
{
    public class VRIFSnapZoneInteractionInputProvider : XRInteractionInputProvider
    {
        [SerializeField, Tooltip("If not set, uses the snap zone on the game object.")]
        private Optional<BNG.SnapZone> _snapZone;

        private void Awake()
        {
            // Falls back to the snap zone on this object when none was assigned.
            if (!_snapZone.HasValue)
            {
                _snapZone = GetComponent<BNG.SnapZone>();
            }
        }

        private void OnEnable()
        {
            _snapZone.Value.OnSnapEvent.AddListener(OnGrabbableOccupationStart);
            _snapZone.Value.OnDetachEvent.AddListener(OnGrabbableOccupationEnd);
        }

        private void OnDisable()
        {
            _snapZone.Value.OnSnapEvent.RemoveListener(OnGrabbableOccupationStart);
            _snapZone.Value.OnDetachEvent.RemoveListener(OnGrabbableOccupationEnd);
        }

        /// <summary>
        /// Does nothing, so the snap zone's real occupancy is never overridden.
        /// </summary>
        public override void OverrideState(XRInteractionState newValue)
        {
            return;
        }

        public override XRInteractionState GetDefaultValueForOverride()
        {
            // A starting item counts as occupied, so the default is already Performed before that
            // item has snapped in.
            bool IsHoldingOrWillHoldItem(BNG.SnapZone snapZone)
            {
                return snapZone.HeldItem != null
                    || snapZone.StartingItem != null;
            }

            if (_snapZone.HasValue)
            {
                return IsHoldingOrWillHoldItem(_snapZone.Value)
                      ? XRInteractionState.Performed
                      : XRInteractionState.Ended;
            }

            // This can be reached before Awake, for example outside play mode, so the snap zone is
            // looked up here. A missing snap zone gives Ended.
            _snapZone = GetComponent<BNG.SnapZone>();

            return _snapZone.Value != null && IsHoldingOrWillHoldItem(_snapZone.Value)
                  ? XRInteractionState.Performed
                  : XRInteractionState.Ended;
        }

        private void OnGrabbableOccupationStart(BNG.Grabbable grabbable)
        {
            // A single snap stands for a whole interaction, so Started and Performed are raised
            // together.
            OnInteractionStarted(ParameterInputSource.PHYSICAL);
            OnInteractionPerformed(ParameterInputSource.PHYSICAL);
        }

        private void OnGrabbableOccupationEnd(BNG.Grabbable grabbable)
        {
            OnInteractionEnded(ParameterInputSource.PHYSICAL);
        }
    }
}
