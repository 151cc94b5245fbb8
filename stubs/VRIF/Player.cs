// Stand-in for BNG (BNG VR Interaction Framework) player parts: hands, hand poses, locomotion, teleport, pointer events, player controller.
using UnityEngine;

namespace BNG
{
    public enum LocomotionType
    {
        Teleport,
        SmoothLocomotion
    }

    public class LocomotionManager : MonoBehaviour
    {
        public LocomotionType SelectedLocomotion { get; private set; }

        public void ChangeLocomotion(LocomotionType type, bool save)
        {
            SelectedLocomotion = type;
            if (save)
            {
                PlayerPrefs.SetInt("LocomotionSelection", (int)type);
            }
        }
    }

    public class HandPose : MonoBehaviour
    {
    }

    public class HandController : MonoBehaviour
    {
        public Grabber grabber;

        public float GripAmount;

        public float PointAmount;

        public float ThumbAmount;

        public int PoseId;

        /// <summary>Pose the hand takes instead of the one of what it holds.</summary>
        public HandPose HandPoseOverride;

        /// <summary>Applies the pose to the hand model, which is not rebuilt here.</summary>
        public void UpdateCurrentHandPose()
        {
        }
    }

    public class HandCollision : MonoBehaviour
    {
        public HandController HandControl;
    }

    public class PointerEvents : MonoBehaviour
    {
        public float MaxDistance = 2f;
    }

    /// <summary>The VR player rig's controller component.</summary>
    public class BNGPlayerController : MonoBehaviour
    {
    }

    public class PlayerTeleport : MonoBehaviour
    {
        public float TeleportDelay = 0.2f;

        /// <summary>Fades the screen out before a teleport; there is no screen fader here.</summary>
        public void BeforeTeleportFade()
        {
        }

        /// <summary>Moves the player rig to the destination's position and rotation.</summary>
        public void TeleportPlayerToTransform(Transform destination)
        {
            transform.position = destination.position;
            transform.rotation = destination.rotation;
        }
    }
}
