/*
 * A grabber that refuses to grab when the closest grabbable in its trigger is an extended
 * grabbable with canBeGrabbed false.
 */
using UnityEngine;
using UnityEngine.InputSystem;

namespace Echo.Shared.ThirdParty.VRIF
{
    public class VRIFExtendedGrabber : BNG.Grabber
    {
        public override bool TryGrab()
        {
            // Only the flag is checked here. Constraints are still enforced later by
            // VRIFExtendedGrabbable.GrabItem.
            if (GrabsInTrigger.ClosestGrabbable is VRIFExtendedGrabbable extendedGrabbable
             && !extendedGrabbable.canBeGrabbed)
            {
                return false;
            }

            return base.TryGrab();
        }
    }
}
