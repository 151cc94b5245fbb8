/*
 * Restricts collision-based ownership to colliders that carry a BNG.Grabber component.
 */
using Echo.Scenario.Extension;
using UnityEngine;

namespace Echo.Shared.ThirdParty.VRIF
{
    public class VRIFCollisionBasedOwnershipProvider : CollisionBasedOwnershipProvider
    {
        protected override bool CanCollideWith(Collider other)
        {
            return other.GetComponent(typeof(BNG.Grabber)) != null;
        }
    }
}
