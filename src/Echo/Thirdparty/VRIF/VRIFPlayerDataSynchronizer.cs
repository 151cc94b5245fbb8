/*
 * Applies received hand data to two hand Animators, reading the ten-entry list in the order
 * VRIFPlayerDataProvider writes it. Holding an item overrides grip to full and the point and thumb
 * weights to zero.
 */
using System.Collections.Generic;
using Echo.Networking;
using UnityEngine;

namespace Echo.Thirdparty.VRIF
{
    public class VRIFPlayerDataSynchronizer : ObservableDataSynchronizer
    {
        [SerializeField] private Animator _leftHandAnimator;
        [SerializeField] private Animator _rightHandAnimator;

        private int FLEX_HASH = Animator.StringToHash("Flex");
        private int POSE_HASH = Animator.StringToHash("Pose");

        /// <summary>
        /// Each entry is unboxed with an exact cast, so a bool, float or int that arrives as
        /// another type throws InvalidCastException. Layer 0 always gets full weight, layer 2
        /// follows point and layer 1 follows thumb. Example: holding true with grip 0.3 sets Flex
        /// to 1 and both layer weights to 0. The pose is applied whether or not an item is held.
        /// </summary>
        public override void SynchronizeData(List<object> data)
        {
            var leftHoldingItem = (bool)data[0];

            var leftGrip = leftHoldingItem ? 1f : (float)data[1];
            _leftHandAnimator.SetFloat(FLEX_HASH, leftGrip);
            _leftHandAnimator.SetLayerWeight(0, 1f);

            var leftPoint = leftHoldingItem ? 0f : (float)data[2];
            _leftHandAnimator.SetLayerWeight(2, leftPoint);

            var leftThumb = leftHoldingItem ? 0f : (float)data[3];
            _leftHandAnimator.SetLayerWeight(1, leftThumb);

            var leftPose = (int)data[4];
            _leftHandAnimator.SetInteger(POSE_HASH, leftPose);

            var rightHoldingItem = (bool)data[5];

            var rightGrip = rightHoldingItem ? 1f : (float)data[6];
            _rightHandAnimator.SetFloat(FLEX_HASH, rightGrip);
            _rightHandAnimator.SetLayerWeight(0, 1f);

            var rightPoint = rightHoldingItem ? 0f : (float)data[7];
            _rightHandAnimator.SetLayerWeight(2, rightPoint);

            var rightThumb = rightHoldingItem ? 0f : (float)data[8];
            _rightHandAnimator.SetLayerWeight(1, rightThumb);

            var rightPose = (int)data[9];
            _rightHandAnimator.SetInteger(POSE_HASH, rightPose);
        }
    }
}
