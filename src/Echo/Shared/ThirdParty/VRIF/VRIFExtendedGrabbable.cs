/*
 * A grabbable that refuses grabs while canBeGrabbed is false or while any VRGrabConstraint on the
 * same object evaluates true. The outline classes call CheckConstraints to colour a blocked item.
 */
using Echo.Shared.VR;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Echo.Shared.ThirdParty.VRIF
{
    public class VRIFExtendedGrabbable : BNG.Grabbable
    {
        public bool canBeGrabbed = true;

        private VRGrabConstraint[] _constraints;

        /// <summary>
        /// Returns true as soon as one constraint evaluates true, so true means a constraint is
        /// blocking. No constraints gives false. The component list is fetched on the first call
        /// only, so constraints added later are not seen.
        /// </summary>
        public bool CheckConstraints()
        {
            if (_constraints == null)
            {
                _constraints = GetComponents<VRGrabConstraint>();
            }

            foreach (var constraint in _constraints)
            {
                if (constraint.Evaluate())
                {
                    return true;
                }
            }

            return false;
        }

        public override void GrabItem(BNG.Grabber grabbedBy)
        {
            if (!canBeGrabbed || CheckConstraints())
            {
                return;
            }

            base.GrabItem(grabbedBy);
        }
    }
}
