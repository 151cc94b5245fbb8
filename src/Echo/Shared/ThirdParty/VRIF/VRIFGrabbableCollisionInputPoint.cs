/*
 * Marks a grabbable as a trigger-interaction point. It exposes the grabbable, its outline and its
 * current grabber, and keeps IsBeingUsed in step with a VRIFGrabbableCollisionInputProvider's
 * interaction events once connected. VRIFGrabBasedOwnershipProvider reads IsBeingUsed to hold
 * ownership during an interaction.
 */
using UnityEngine;
using UnityEngine.Events;

namespace Echo.Shared.ThirdParty.VRIF
{
    public class VRIFGrabbableCollisionInputPoint : MonoBehaviour
    {
        [SerializeField] private BNG.Grabbable _grabbable;
        [SerializeField] private VRIFGrabbableCollisionOutline _outline;

        public BNG.Grabbable Grabbable => _grabbable;
        public VRIFGrabbableCollisionOutline Outline => _outline;
        public bool IsBeingUsed { get; private set; }

        /// <summary>
        /// Whoever is the primary grabber of the linked grabbable. The input provider only tracks
        /// this point when this returns non-null.
        /// </summary>
        public BNG.Grabber GetGrabber()
        {
            return _grabbable.GetPrimaryGrabber();
        }

        public void ConnectToInput(VRIFGrabbableCollisionInputProvider provider)
        {
            provider.AddInteractionStartedListener(OnInputStarted);
            provider.AddInteractionEndedListener(OnInputEnded);
        }

        /// <summary>
        /// Must be given the same provider that was passed to ConnectToInput, because only that
        /// provider holds these listeners.
        /// </summary>
        public void DisconnectFromInput(VRIFGrabbableCollisionInputProvider provider)
        {
            provider.RemoveInteractionStartedListener(OnInputStarted);
            provider.RemoveInteractionEndedListener(OnInputEnded);
        }

        private void OnInputStarted()
        {
            IsBeingUsed = true;
        }

        private void OnInputEnded()
        {
            IsBeingUsed = false;
        }
    }
}
