/*
 * Sends controller vibration and resolves hand sides through the VRIF input layer. The InputBridge
 * singleton is looked up on the first vibrate call and cached in an Optional for later calls. Each
 * vibrate method passes its frequency, amplitude and duration straight through for one hand.
 */
using BNG;
using Echo.Shared;
using Echo.Shared.VR;
using UnityEngine;

namespace Echo.Thirdparty.VRIF
{
    public class VRIFHapticsProvider : XRHapticsProvider
    {
        private Optional<InputBridge> _bridge;

        /// <summary>
        /// The lookup is lazy here and in the right-hand method, so the bridge singleton only has
        /// to exist by the first vibration.
        /// </summary>
        public override void VibrateLeftController(float frequency, float amplitude, float duration)
        {
            if (!_bridge.HasValue)
            {
                _bridge = (Optional<InputBridge>)InputBridge.Instance;
            }

            _bridge.Value.VibrateController(frequency, amplitude, duration, ControllerHand.Left);
        }

        public override void VibrateRightController(float frequency, float amplitude, float duration)
        {
            if (!_bridge.HasValue)
            {
                _bridge = (Optional<InputBridge>)InputBridge.Instance;
            }

            _bridge.Value.VibrateController(frequency, amplitude, duration, ControllerHand.Right);
        }

        /// <summary>
        /// TryGetComponent looks only on this GameObject, not its children. With no HandController,
        /// or a hand side other than Left or Right, the result is NONE.
        /// </summary>
        protected override ControllerHandType GetHandTypeFromGameObject(GameObject handGameObject)
        {
            if (!handGameObject.TryGetComponent<HandController>(out var handController))
            {
                return ControllerHandType.NONE;
            }

            switch (handController.grabber.HandSide)
            {
                case ControllerHand.Left:
                    return ControllerHandType.LEFT;
                case ControllerHand.Right:
                    return ControllerHandType.RIGHT;
                default:
                    return ControllerHandType.NONE;
            }
        }
    }
}
