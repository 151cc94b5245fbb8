/*
 * Collects each hand's state from VRIF into the observable data list: whether it holds something,
 * its grip, point and thumb amounts, and its pose id, left hand first. The order of these ten
 * entries is fixed because VRIFPlayerDataSynchronizer reads them back by index 0 to 9, so changing
 * one side without the other assigns values to the wrong animator settings.
 */
using System.Collections.Generic;
using BNG;
using Echo.Networking;
using Echo.Shared.ThirdParty.VRIF;
using UnityEngine;

namespace Echo.Thirdparty.VRIF
{
    public class VRIFPlayerDataProvider : ObservableDataProvider
    {
        [Header("Left Hand")]
        [SerializeField] private HandController _leftHandController;
        [SerializeField] private VRIFTrackedDeviceInfo _leftTrackedDeviceInfo;

        [Header("Right Hand")]
        [SerializeField] private HandController _rightHandController;
        [SerializeField] private VRIFTrackedDeviceInfo _rightTrackedDeviceInfo;

        public override GameObject GetLeftHandObject() => _leftHandController.gameObject;

        public override GameObject GetRightHandObject() => _rightHandController.gameObject;

        /// <summary>
        /// Indices 0 to 4 are the left hand and 5 to 9 the right, each in the order holding, grip,
        /// point, thumb, pose. The values go into the list boxed as objects.
        /// </summary>
        protected override void AddObservableData(List<object> data)
        {
            data.Add(GetHoldingItem(_leftHandController, _leftTrackedDeviceInfo));
            data.Add(_leftHandController.GripAmount);
            data.Add(_leftHandController.PointAmount);
            data.Add(_leftHandController.ThumbAmount);
            data.Add(_leftHandController.PoseId);

            data.Add(GetHoldingItem(_rightHandController, _rightTrackedDeviceInfo));
            data.Add(_rightHandController.GripAmount);
            data.Add(_rightHandController.PointAmount);
            data.Add(_rightHandController.ThumbAmount);
            data.Add(_rightHandController.PoseId);
        }

        /// <summary>
        /// Returns true when the grabber holds an item or the tracked device reports a held-item
        /// interaction, so an item held through either path counts.
        /// </summary>
        private bool GetHoldingItem(HandController controller, VRIFTrackedDeviceInfo device)
        {
            if (controller.grabber.HoldingItem)
            {
                return true;
            }

            if (device.CurrentInteraction == TrackedDeviceInteraction.HELD_ITEM_INTERACTION)
            {
                return true;
            }

            return false;
        }
    }
}
