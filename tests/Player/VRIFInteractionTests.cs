using System.Collections.Generic;
using System.Reflection;
using Echo.Scenario;
using Echo.Scenario.InputProviders;
using Echo.Shared.ThirdParty.VRIF;
using GARRIREX;
using UnityEngine;
using Xunit;

namespace Echo.Tests.Player
{
    public class VRIFInteractionTests : EngineTestBase
    {
        internal static void SetField(object target, string name, object value)
        {
            for (System.Type type = target.GetType(); type != null; type = type.BaseType)
            {
                FieldInfo field = type.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
                if (field != null)
                {
                    field.SetValue(target, value);
                    return;
                }
            }

            throw new System.MissingFieldException(target.GetType().Name, name);
        }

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
            SetField(input, "_hingeHelper", hinge);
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
            SetField(sliderObject.AddComponent<Echo.Shared.Player.DefaultSlider>(), "_slider", uiSlider);
            sliderObject.SetActive(true);
            var desktopObject = new GameObject("DesktopKnob");
            desktopObject.SetActive(false);
            var desktop = desktopObject.AddComponent<Echo.Shared.Player.DesktopRotaryKnobInteractionProvider>();
            SetField(desktop, "_outline", desktopObject.AddComponent<Outline>());
            SetField(desktop, "_interactionSliderObject", canvas);
            SetField(desktop, "_knobInput", input);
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
            SetField(handle, "_lever", lever);
            leverObject.SetActive(true);
            var events = new List<string>();
            handle.onMinEvent.AddListener(() => events.Add("min"));
            handle.onMaxEvent.AddListener(() => events.Add("max"));

            lever.SetLeverAngle(lever.MinimumXRotation);
            handle.OverrideState(HandleState.AtMax);

            Assert.Equal(new[] { "min", "max" }, events);

            var buttonObject = new GameObject("Button");
            GARRIREX.Button button = buttonObject.AddComponent<GARRIREX.Button>();
            buttonObject.SetActive(false);
            var input = buttonObject.AddComponent<VRIFButtonInputProvider>();
            SetField(input, "_button", button);
            buttonObject.SetActive(true);

            button.onButtonDown.Invoke();
            Assert.Equal(ButtonState.Held, input.CurrentState);
            button.onButtonUp.Invoke();
            Assert.Equal(ButtonState.Released, input.CurrentState);
        }
    }
}
