using UnityEngine;

namespace Echo.Shared.VR
{
    /// <summary>
    /// A condition that keeps the grabbable on the same game object from being grabbed while it holds.
    /// </summary>
    public abstract class VRGrabConstraint : MonoBehaviour
    {
        /// <summary>
        /// Whether the constraint holds, i.e. the grab is blocked.
        /// </summary>
        public abstract bool Evaluate();
    }
}
