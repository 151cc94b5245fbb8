using System.Collections.Generic;
using Echo.Scenario;
using Echo.Scenario.InputProviders;
using Echo.Shared.ThirdParty.VRIF;
using Echo.Tests.Scenario;
using BNG;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace Echo.Tests.Player
{
    public class VRIFInteractionTests : EngineTestBase
    {
        [Fact]
        public void SnappingAnItemStartsAndPerformsTheInteractionAndDetachingEndsIt()
        {
            var zoneObject = new GameObject("SnapZone");
            SnapZone zone = zoneObject.AddComponent<SnapZone>();
            var provider = zoneObject.AddComponent<VRIFSnapZoneInteractionInputProvider>();
            var states = new List<XRInteractionState>();
            provider.InteractionStateChanged += states.Add;
            Grabbable item = new GameObject("Item").AddComponent<Grabbable>();

            Assert.Equal(XRInteractionState.Ended, provider.GetDefaultValueForOverride());
            zone.GrabGrabbable(item);
            zone.ReleaseAll();

            Assert.Equal(new[] { XRInteractionState.Started, XRInteractionState.Performed, XRInteractionState.Ended }, states);
            Assert.True(provider.IsDrivenByPhysicalInteraction);

            zone.StartingItem = item;
            Assert.Equal(XRInteractionState.Performed, provider.GetDefaultValueForOverride());
        }

        private static (VRIFExtendedGrabbable grabbable, Outline outline) CreateItem(string name)
        {
            var item = new GameObject(name);
            var grabbable = item.AddComponent<VRIFExtendedGrabbable>();
            Outline outline = item.AddComponent<Outline>();
            item.AddComponent<VRIFGrabbableCollisionOutline>();
            return (grabbable, outline);
        }

        [Fact]
        public void UngrabbableItemsStayInPlaceAndShowRed()
        {
            var hand = new GameObject("RightHand");
            GrabbablesInTrigger trigger = hand.AddComponent<GrabbablesInTrigger>();
            var grabber = hand.AddComponent<VRIFExtendedGrabber>();
            (VRIFExtendedGrabbable item, Outline outline) = CreateItem("Wrench");
            item.canBeGrabbed = false;

            trigger.SetClosestGrabbable(item);
            Assert.True(outline.enabled);
            Assert.Equal(Color.red, outline.OutlineColor);
            Assert.False(grabber.TryGrab());

            item.canBeGrabbed = true;
            Assert.True(grabber.TryGrab());
            Assert.Same(grabber, item.GetPrimaryGrabber());
            Assert.False(outline.enabled);

            var zoneObject = new GameObject("Zone");
            SnapZone zone = zoneObject.AddComponent<SnapZone>();
            Grabbable zoneGrabbable = zoneObject.AddComponent<Grabbable>();
            zoneObject.AddComponent<VRIFSnapZoneCollisionOutline>();
            zone.GrabGrabbable(item);
            zone.CanRemoveItem = false;
            trigger.SetClosestGrabbable(zoneGrabbable);

            Assert.False(item.BeingHeld);
            Assert.True(outline.enabled);
            Assert.Equal(Color.red, outline.OutlineColor);
        }

        [Fact]
        public void UsingAHeldItemAtAnInputPointRunsTheInteractionWhileTheGripHolds()
        {
            var controllerObject = new GameObject("RightController");
            controllerObject.SetActive(false);
            HandController hand = controllerObject.AddComponent<HandController>();
            var device = controllerObject.AddComponent<VRIFTrackedDeviceInfo>();
            Set(device, "_controller", hand);
            var grabberObject = new GameObject("Grabber");
            grabberObject.transform.SetParent(controllerObject.transform);
            GrabbablesInTrigger trigger = grabberObject.AddComponent<GrabbablesInTrigger>();
            Grabber grabber = grabberObject.AddComponent<Grabber>();
            grabber.HandSide = ControllerHand.Right;
            grabber.HandsGraphics = new GameObject("HandModel").transform;
            controllerObject.SetActive(true);

            (VRIFExtendedGrabbable syringe, Outline outline) = CreateItem("Syringe");
            GrabPoint grip = new GameObject("Grip").AddComponent<GrabPoint>();
            grip.SelectedHandPose = grip.gameObject.AddComponent<HandPose>();
            syringe.GrabPoints.Add(grip.transform);
            var tip = new GameObject("Tip");
            tip.SetActive(false);
            tip.transform.SetParent(syringe.transform);
            Collider tipCollider = tip.AddComponent<SphereCollider>();
            var point = tip.AddComponent<VRIFGrabbableCollisionInputPoint>();
            Set(point, "_grabbable", syringe);
            Set(point, "_outline", syringe.GetComponent<VRIFGrabbableCollisionOutline>());
            tip.SetActive(true);
            trigger.SetClosestGrabbable(syringe);
            grabber.TryGrab();

            var port = new GameObject("InjectionPort");
            port.SetActive(false);
            Collider portCollider = port.AddComponent<SphereCollider>();
            var collisions = port.AddComponent<RigidbodyCollisionStateProvider>();
            var ring = port.AddComponent<InteractableRingDisplay>();
            GameObject selectionRing = new GameObject("SelectionRing"), interactionRing = new GameObject("InteractionRing");
            Set(ring, "_selectionRing", selectionRing);
            Set(ring, "_interactionRing", interactionRing);
            var input = port.AddComponent<VRIFGrabbableCollisionInputProvider>();
            var triggerAction = new InputAction("RightTrigger");
            Set(input, "_rightHandTriggerAction", triggerAction);
            Set(input, "_collisionStateProvider", collisions);
            Set(input, "_ringDisplay", ring);
            port.SetActive(true);
            var states = new List<XRInteractionState>();
            input.InteractionStateChanged += states.Add;

            Physics.ReportContactEnter(portCollider, tipCollider);
            InputBridge.Instance.RightGrip = 1f;
            triggerAction.Press();
            EngineLoop.Run(2);

            Assert.False(syringe.BeingHeld);
            Assert.Equal(TrackedDeviceInteraction.HELD_ITEM_INTERACTION, device.CurrentInteraction);
            Assert.Same(grip.SelectedHandPose, hand.HandPoseOverride);
            Assert.True(point.IsBeingUsed && interactionRing.activeSelf);

            InputBridge.Instance.RightGrip = 0f;
            EngineLoop.Step();

            Assert.Equal(new[] { XRInteractionState.Started, XRInteractionState.Performed, XRInteractionState.Performed, XRInteractionState.Ended }, states);
            Assert.Same(grabber, syringe.GetPrimaryGrabber());
            Assert.Equal(TrackedDeviceInteraction.NONE, device.CurrentInteraction);
            Assert.False(interactionRing.activeSelf);
        }

        [Fact]
        public void ExpectedValuesDecideWhetherAnItemCanBeGrabbedOrTakenFromItsZone()
        {
            var scene = new ScenarioScene();
            var fields = new Newtonsoft.Json.Linq.JObject { ["defaultValue"] = "Locked", ["dataType"] = (int)ParameterDataType.STRING };
            ParameterText door = scene.AddInteractable<ParameterText>("Door", "State", fields, "Locked", "Locked");
            Set(door, "_textMesh", door.gameObject.AddComponent<TMPro.TextMeshProUGUI>());
            (VRIFExtendedGrabbable key, _) = CreateItem("Key");
            SnapZone zone = new GameObject("Lock").AddComponent<SnapZone>();
            var outputs = new GameObject("Outputs");
            outputs.transform.SetParent(scene.root.transform);
            var grabbable = outputs.AddComponent<VRIFExpectStringForGrabbable>();
            Set(grabbable, "_parameter", door);
            Set(grabbable, "_expectedValues", new[] { "Open" });
            Set(grabbable, "_grabbable", key);
            var removal = outputs.AddComponent<VRIFExpectStringForSnapZoneRemoval>();
            Set(removal, "_parameter", door);
            Set(removal, "_expectedValues", new[] { "Open" });
            Set(removal, "_snapZone", zone);
            scene.Load();
            scene.player.StartScenario();

            Assert.False(key.canBeGrabbed);
            Assert.False(zone.CanRemoveItem);

            scene.player.RequestScenarioChanges(ChangeInfo.FromJToken(new Newtonsoft.Json.Linq.JObject
            {
                ["scenarioInstanceIndex"] = 0, ["ownerActorNumber"] = 1, ["interactableIdentifier"] = ScenarioScene.IdOf(door), ["parameterTitle"] = "State",
                ["fieldName"] = "currentValue", ["changeType"] = (int)ChangeType.USER_VALUE, ["value"] = "Open"
            }));
            Assert.True(key.canBeGrabbed);
            Assert.True(zone.CanRemoveItem);
        }

        [Fact]
        public void KnobSnapsWithinTheHingeLimitsAndTheDesktopSliderTurnsIt()
        {
            var knob = new GameObject("Knob");
            knob.SetActive(false);
            HingeJoint joint = knob.AddComponent<HingeJoint>();
            joint.useLimits = true;
            joint.limits = new JointLimits { min = -90f, max = 90f };
            HingeHelper hinge = knob.AddComponent<HingeHelper>();
            hinge.SnapToDegrees = true;
            hinge.SnapDegrees = 45f;
            hinge.SnapGraphics = new GameObject("KnobGraphics").transform;
            var input = knob.AddComponent<VRIFRotaryKnobInputProvider>();
            Set(input, "_hingeHelper", hinge);
            knob.SetActive(true);
            var angles = new List<float>();
            input.onUpdate.AddListener(angles.Add);

            Assert.Equal(new[] { -90f, -45f, 0f, 45f, 90f }, System.Array.ConvertAll(input.GetAngleSnapValues(), v => v.angle));
            hinge.OnSnapChange(270f);
            input.OverrideState(45f);

            var canvas = new GameObject("KnobSlider");
            canvas.AddComponent<Canvas>();
            var sliderObject = new GameObject("Slider");
            sliderObject.SetActive(false);
            sliderObject.transform.SetParent(canvas.transform);
            UnityEngine.UI.Slider uiSlider = sliderObject.AddComponent<UnityEngine.UI.Slider>();
            uiSlider.wholeNumbers = true;
            uiSlider.maxValue = 4f;
            Set(sliderObject.AddComponent<Echo.Shared.Player.DefaultSlider>(), "_slider", uiSlider);
            sliderObject.SetActive(true);
            var desktopObject = new GameObject("DesktopKnob");
            desktopObject.SetActive(false);
            var desktop = desktopObject.AddComponent<Echo.Shared.Player.DesktopRotaryKnobInteractionProvider>();
            Set(desktop, "_outline", desktopObject.AddComponent<Outline>());
            Set(desktop, "_interactionSliderObject", canvas);
            Set(desktop, "_knobInput", input);
            desktopObject.SetActive(true);
            EngineLoop.Step();

            uiSlider.value = 1f;

            Assert.Equal(new[] { -90f, -45f }, angles);
        }

        [Fact]
        public void LeverEndsAndButtonPressesReachTheParameterInput()
        {
            var leverObject = new GameObject("Lever");
            Lever lever = leverObject.AddComponent<Lever>();
            leverObject.SetActive(false);
            var handle = leverObject.AddComponent<VRIFLeverInputProvider>();
            Set(handle, "_lever", lever);
            leverObject.SetActive(true);
            var events = new List<string>();
            handle.onMinEvent.AddListener(() => events.Add("min"));
            handle.onMaxEvent.AddListener(() => events.Add("max"));

            lever.SetLeverAngle(lever.MinimumXRotation);
            handle.OverrideState(HandleState.AtMax);

            Assert.Equal(new[] { "min", "max" }, events);

            var buttonObject = new GameObject("Button");
            BNG.Button button = buttonObject.AddComponent<BNG.Button>();
            buttonObject.SetActive(false);
            var input = buttonObject.AddComponent<VRIFButtonInputProvider>();
            Set(input, "_button", button);
            buttonObject.SetActive(true);

            button.onButtonDown.Invoke();
            Assert.Equal(ButtonState.Held, input.CurrentState);
            button.onButtonUp.Invoke();
            Assert.Equal(ButtonState.Released, input.CurrentState);
        }
    }
}
