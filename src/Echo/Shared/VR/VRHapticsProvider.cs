using Echo.Shared.Player;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Echo.Shared.VR
{
    /// <summary>
    /// Base class for controlling haptic feedback on VR controllers.
    /// </summary>
    public abstract class XRHapticsProvider : MonoBehaviour
    {
        /// <summary>
        /// Defaults used by the parameterless overloads and by VibrateCollidingController;
        /// amplitude must stay within 0 to 1, and duration is in seconds.
        /// </summary>
        [SerializeField] private float _defaultFrequency = 0.3f;
        [SerializeField] private float _defaultAmplitude = 0.1f;
        [SerializeField] private float _defaultDuration = 0.1f;

        /// <summary>
        /// Provides haptic feedback to the left VR controller with the specified parameters.
        /// </summary>
        /// <param name="frequency">The frequency of the haptic feedback in Hz.</param>
        /// <param name="amplitude">The amplitude of the haptic feedback. The value should be between 0 and 1.</param>
        /// <param name="duration">How long the haptic feedback should last in seconds.</param>
        public abstract void VibrateLeftController(float frequency, float amplitude, float duration);

        /// <summary>
        /// Provides haptic feedback to the right VR controller with the specified parameters.
        /// </summary>
        /// <param name="frequency">The frequency of the haptic feedback in Hz.</param>
        /// <param name="amplitude">The amplitude of the haptic feedback. The value should be between 0 and 1.</param>
        /// <param name="duration">How long the haptic feedback should last in seconds.</param>
        public abstract void VibrateRightController(float frequency, float amplitude, float duration);

        /// <summary>
        /// Returns the hand type (left, right, none) from a given hand GameObject.
        /// </summary>
        protected abstract ControllerHandType GetHandTypeFromGameObject(GameObject handGameObject);

        /// <summary>
        /// Vibrates the controller that is currently colliding with something using the default parameters.
        /// </summary>
        public void VibrateCollidingController()
        {
            // Without a player controller or a colliding hand, only a warning is logged and no
            // controller vibrates.
            var playerController = TaggedGameObjects.Player.GetComponent<IVRPlayerController>(true);
            if (playerController == null)
            {
                Debug.LogWarning("[XRHapticsProvider] No IVRPlayerController found on the player object.");
                return;
            }

            var collidingHand = playerController.GetCollidingHandObject();
            if (collidingHand == null)
            {
                Debug.LogWarning("[XRHapticsProvider] No colliding hand object found.");
                return;
            }

            // The subclass decides which controller the hand object belongs to; NONE means neither
            // controller vibrates.
            var handType = GetHandTypeFromGameObject(collidingHand);
            // Only one controller vibrates per call, using the default frequency, amplitude and
            // duration.
            switch (handType)
            {
                case ControllerHandType.NONE:
                    Debug.LogWarning("XRHapticsProvider: Hand type is NONE, cannot vibrate.");
                    break;
                case ControllerHandType.LEFT:
                    VibrateLeftController();
                    break;
                case ControllerHandType.RIGHT:
                    VibrateRightController();
                    break;
            }
        }

        /// <summary>
        /// Provides haptic feedback to the left VR controller with the default frequency, amplitude, and duration.
        /// </summary>
        public void VibrateLeftController()
        {
            // Delegates to the abstract overload, so subclasses implement only the parameterised
            // version.
            VibrateLeftController(_defaultFrequency, _defaultAmplitude, _defaultDuration);
        }

        /// <summary>
        /// Provides haptic feedback to the right VR controller with the default frequency, amplitude, and duration.
        /// </summary>
        public void VibrateRightController()
        {
            VibrateRightController(_defaultFrequency, _defaultAmplitude, _defaultDuration);
        }

        /// <summary>
        /// Protected, so only subclasses name it when mapping hand objects in
        /// GetHandTypeFromGameObject.
        /// </summary>
        protected enum ControllerHandType
        {
            NONE,
            LEFT,
            RIGHT
        }
    }
}
