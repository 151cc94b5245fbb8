using UnityEngine;

namespace Echo.Shared.ThirdParty.VRIF
{
    /// <summary>
    /// Keeps the interaction a VR controller takes part in, e.g. using an item it held, for its hand and for the
    /// other players.
    /// </summary>
    public class VRIFTrackedDeviceInfo : MonoBehaviour
    {
        [Header("References")]
        [SerializeField] private BNG.HandController _controller;

        public BNG.HandController Controller => _controller;

        public TrackedDeviceInteraction CurrentInteraction { get; private set; }

        public void StartInteraction(TrackedDeviceInteraction interaction)
        {
            CurrentInteraction = interaction;
        }

        public void StopInteraction()
        {
            CurrentInteraction = TrackedDeviceInteraction.NONE;
        }
    }
}
