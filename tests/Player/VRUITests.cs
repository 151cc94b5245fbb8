using Echo.Shared.ThirdParty.VRIF;
using Echo.Shared.VR;
using BNG;
using UnityEngine;
using Xunit;
using static Echo.Tests.Player.VRIFInteractionTests;

namespace Echo.Tests.Player
{
    public class VRUITests : EngineTestBase
    {
        [Fact]
        public void PointingFingerClicksTheCanvasButtonItTouchesOnce()
        {
            var canvas = new GameObject("Canvas");
            canvas.AddComponent<Canvas>();
            canvas.AddComponent<VRUICanvas>();
            var buttonObject = new GameObject("Button");
            buttonObject.AddComponent<RectTransform>().sizeDelta = new Vector2(0.1f, 0.1f);
            buttonObject.transform.SetParent(canvas.transform, false);
            var button = buttonObject.AddComponent<UnityEngine.UI.Button>();
            int clicks = 0;
            button.onClick.AddListener(() => clicks++);

            var finger = new GameObject("IndexFinger");
            finger.AddComponent<SphereCollider>().radius = 0.02f;
            finger.transform.position = new Vector3(0f, 0f, 0.01f);
            var interactor = finger.AddComponent<VRUITouchInteractor>();
            var hand = new GameObject("RightHand");
            hand.SetActive(false);
            HandController controller = hand.AddComponent<HandController>();
            hand.AddComponent<HandCollision>().HandControl = controller;
            Set(hand.AddComponent<VRIFHandCollisionInfo>(), "_uiTouchInteractor", interactor);
            hand.SetActive(true);

            EngineLoop.Run(3);
            Assert.Equal(0, clicks);

            controller.PointAmount = 1f;
            controller.GripAmount = 1f;
            EngineLoop.Run(60);
            Assert.Equal(1, clicks);
        }
    }
}
