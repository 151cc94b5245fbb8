using System.Collections.Generic;
using Echo.Scenario;
using Echo.Scenario.InputProviders;
using Echo.Shared.Player;
using Echo.Shared.ThirdParty.VRIF;
using Echo.Thirdparty.VRIF;
using BNG;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;
using static Echo.Tests.Player.VRIFInteractionTests;

namespace Echo.Tests.Player
{
    public class VRPlayerTests : EngineTestBase
    {
        private static (HandController hand, Collider finger, RigidbodyCollisionStateProvider collisions) CreateHand(Transform player, ControllerHand side)
        {
            var handObject = new GameObject(side + "Hand");
            handObject.transform.SetParent(player);
            HandController hand = handObject.AddComponent<HandController>();
            hand.grabber = handObject.AddComponent<Grabber>();
            hand.grabber.HandSide = side;
            var finger = new GameObject(side + "IndexFinger");
            finger.transform.SetParent(handObject.transform);
            return (hand, finger.AddComponent<SphereCollider>(), finger.AddComponent<RigidbodyCollisionStateProvider>());
        }

        [Fact]
        public void TouchingFingerMakesItsControllerVibrateAndAReloadPutsThePlayerBack()
        {
            var player = new GameObject("VRPlayer") { tag = "Player" };
            player.SetActive(false);
            player.AddComponent<CharacterController>();
            var controller = player.AddComponent<SharedFirstPersonVRController>();
            (HandController left, _, RigidbodyCollisionStateProvider leftCollisions) = CreateHand(player.transform, ControllerHand.Left);
            (HandController right, Collider rightFinger, RigidbodyCollisionStateProvider rightCollisions) = CreateHand(player.transform, ControllerHand.Right);
            Set(controller, "_leftHandObject", left.gameObject);
            Set(controller, "_rightHandObject", right.gameObject);
            Set(controller, "_leftFingerCollision", leftCollisions);
            Set(controller, "_rightFingerCollision", rightCollisions);
            player.SetActive(true);
            var haptics = new GameObject("Haptics").AddComponent<VRIFHapticsProvider>();
            Collider panel = new GameObject("Panel").AddComponent<SphereCollider>();
            EngineLoop.Step();

            Physics.ReportContactEnter(rightFinger, panel);
            haptics.VibrateCollidingController();

            Assert.Same(right.gameObject, controller.GetCollidingHandObject());
            Assert.Equal(ControllerHand.Right, InputBridge.Instance.LastVibration.Value.hand);

            controller.SetPositionAndRotation(new Vector3(4f, 0f, 4f), Quaternion.identity);
            controller.ResetFromScenarioReload();
            Assert.Equal(new Vector3(0f, SharedFirstPersonVRController.REQUIRED_VERTICAL_OFFSET, 0f), player.transform.position);
        }
    }
}
