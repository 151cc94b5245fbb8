using System.Collections.Generic;
using Echo.Scenario;
using Echo.Shared.Player;
using Echo.Shared.ThirdParty.VRIF;
using Echo.Tests.Scenario;
using Newtonsoft.Json.Linq;
using UnityEngine.InputSystem;
using BNG;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;
using static Echo.Tests.Player.VRIFInteractionTests;

namespace Echo.Tests.Player
{
    public class DesktopInteractionTests : EngineTestBase
    {
        private static (GameObject canvas, Slider slider) CreateSlider()
        {
            var sliderCanvas = new GameObject("HandleSlider");
            Canvas canvas = sliderCanvas.AddComponent<Canvas>();
            var sliderObject = new GameObject("Slider");
            sliderObject.SetActive(false);
            sliderObject.transform.SetParent(sliderCanvas.transform);
            Slider uiSlider = sliderObject.AddComponent<Slider>();
            uiSlider.handleRect = (RectTransform)sliderObject.transform;
            Set(sliderObject.AddComponent<DefaultSlider>(), "_slider", uiSlider);
            sliderObject.SetActive(true);
            return (sliderCanvas, uiSlider);
        }

        [Fact]
        public void HandleProviderDrivesTheLeverThroughItsSlider()
        {
            (GameObject sliderCanvas, Slider uiSlider) = CreateSlider();
            Canvas canvas = sliderCanvas.GetComponent<Canvas>();

            var handle = new GameObject("Handle");
            handle.SetActive(false);
            Lever lever = handle.AddComponent<Lever>();
            Outline outline = handle.AddComponent<Outline>();
            var provider = handle.AddComponent<DesktopHandleInteractionProvider>();
            Set(provider, "_outline", outline);
            Set(provider, "_interactionSliderObject", sliderCanvas);
            Set(provider, "_lever", lever);
            handle.SetActive(true);
            Camera camera = new GameObject("Camera").AddComponent<Camera>();
            lever.SetLeverAngle(lever.MaximumXRotation);
            CursorUtility.LockCursor();

            provider.SetEventCamera(camera);
            provider.Select(true);
            provider.Activate(true);

            Assert.True(outline.enabled);
            Assert.Same(camera, canvas.worldCamera);
            Assert.Equal(1f, uiSlider.value);
            Assert.Equal(CursorLockMode.None, Cursor.lockState);
            Assert.True(Cursor.visible);

            uiSlider.value = 0f;
            Assert.Equal(0f, lever.LeverPercentage);

            provider.Activate(false);
            provider.Select(false);
            Assert.False(sliderCanvas.activeSelf);
            Assert.False(outline.enabled);
        }

        /// <summary>A lever interactable whose grip the desktop player can point at, with its desktop provider.</summary>
        internal static DesktopHandleInteractionProvider AddLever(ScenarioScene scene, out Collider grip)
        {
            var fields = new JObject { ["defaultValue"] = "AtMin", ["dataType"] = (int)ParameterDataType.STRING, ["generatesUserValues"] = true };
            var parameter = scene.AddInteractable<ParameterPhysicalHandle>("Lever", "Handle", fields, "AtMin", "AtMin");
            var leverObject = new GameObject("LeverHandle");
            leverObject.transform.SetParent(parameter.transform);
            Lever lever = leverObject.AddComponent<Lever>();
            grip = leverObject.AddComponent<SphereCollider>();
            var input = parameter.gameObject.AddComponent<VRIFLeverInputProvider>();
            Set(input, "_lever", lever);
            Set(parameter, "_handle", input);
            (GameObject sliderCanvas, Slider _) = CreateSlider();
            var desktop = leverObject.AddComponent<DesktopHandleInteractionProvider>();
            Set(desktop, "_outline", leverObject.AddComponent<Outline>());
            Set(desktop, "_interactionSliderObject", sliderCanvas);
            Set(desktop, "_lever", lever);
            return desktop;
        }

        [Fact]
        public void PointingAtAnInteractableSelectsItsDesktopProviderAndClicksUseIt()
        {
            var scene = new ScenarioScene();
            DesktopHandleInteractionProvider desktop = AddLever(scene, out Collider grip);
            var sliderCanvas = ExploreTestKit.Get<GameObject>(desktop, "_interactionSliderObject");
            scene.Load();
            new GameObject("EventSystem").AddComponent<EventSystem>();

            var player = new GameObject("Player");
            player.SetActive(false);
            Camera camera = player.AddComponent<Camera>();
            var driver = player.AddComponent<DesktopPlayerInteractionDriver>();
            Set(driver, "_camera", camera);
            Set(driver, "_cursorPrefab", new GameObject("CursorPrefab"));
            Set(driver, "_layerMask", (LayerMask)(-1));
            player.SetActive(true);
            int selections = 0;
            driver.StartedSelecting += () => selections++;

            Physics.SetRaycastHit(grip, new Vector3(0f, 0f, 1f), Vector3.back);
            EngineLoop.Run(3);
            Assert.True(desktop.Selected);
            Assert.Equal(1, selections);

            Mouse.current.leftButton.SetPressed(true);
            EngineLoop.Step();
            Mouse.current.leftButton.SetPressed(false);
            Assert.True(driver.Interacting);
            Assert.True(sliderCanvas.activeSelf);

            Mouse.current.leftButton.SetPressed(true);
            EngineLoop.Step();
            Assert.False(driver.Interacting);
            Assert.False(sliderCanvas.activeSelf);
        }

        [Fact]
        public void DraggingTheCircularSliderHandleGivesAngleOrWholeNumber()
        {
            var sliderObject = new GameObject("CircularSlider");
            sliderObject.SetActive(false);
            var rect = sliderObject.AddComponent<RectTransform>();
            rect.position = new Vector3(100f, 100f, 0f);
            var origin = new GameObject("Origin").AddComponent<RectTransform>();
            origin.SetParent(rect, false);
            var knob = new GameObject("Knob");
            knob.transform.SetParent(origin, false);
            knob.AddComponent<Image>();
            var slider = sliderObject.AddComponent<CircularSlider>();
            Set(slider, "_handleOrigin", origin);
            Set(slider, "_minAngle", 0f);
            Set(slider, "_maxAngle", -270f);
            var handle = knob.AddComponent<CircularSliderHandle>();
            sliderObject.SetActive(true);
            var values = new List<float>();
            slider.ValueChanged += values.Add;
            var drag = new PointerEventData(EventSystem.current) { position = new Vector2(99f, 100f) };

            handle.OnDrag(drag);
            Set(slider, "_useWholeNumbers", true);
            Set(slider, "_maxValue", 3);
            slider.SetValueWithoutNotify(2f);

            Assert.Equal(60f, Assert.Single(values), 3);
            Assert.Equal(180f, origin.localEulerAngles.z, 1);
        }

        [Fact]
        public void ATurnedDesktopKnobKeepsItsAngleWhenClickedAndItsHandleGrabbed()
        {
            var knob = new GameObject("Knob");
            knob.SetActive(false);
            knob.AddComponent<HingeJoint>().limits = new JointLimits { min = -90f, max = 90f };
            knob.GetComponent<HingeJoint>().useLimits = true;
            HingeHelper hinge = knob.AddComponent<HingeHelper>();
            hinge.SnapGraphics = new GameObject("KnobGraphics").transform;
            var input = knob.AddComponent<VRIFRotaryKnobInputProvider>();
            Set(input, "_hingeHelper", hinge);
            var canvas = new GameObject("KnobSlider");
            canvas.SetActive(false);
            canvas.AddComponent<RectTransform>().position = new Vector3(0f, 0f, 10f);
            canvas.AddComponent<Canvas>().renderMode = RenderMode.WorldSpace;
            var raycaster = canvas.AddComponent<GraphicRaycaster>();
            var origin = new GameObject("Origin").AddComponent<RectTransform>();
            origin.SetParent(canvas.transform, false);
            var handle = new GameObject("Handle");
            handle.AddComponent<Image>().transform.SetParent(origin, false);
            handle.transform.localPosition = new Vector3(0f, -3f, 0f);
            CircularSliderHandle grip = handle.AddComponent<CircularSliderHandle>();
            var slider = canvas.AddComponent<CircularSlider>();
            Set(slider, "_handleOrigin", origin);
            Set(slider, "_maxAngle", -270f);
            canvas.SetActive(true);
            var desktop = knob.AddComponent<DesktopRotaryKnobInteractionProvider>();
            Set(desktop, "_outline", knob.AddComponent<Outline>());
            Set(desktop, "_interactionSliderObject", canvas);
            Set(desktop, "_knobInput", input);
            knob.SetActive(true);
            var angles = new List<float>();
            input.onUpdate.AddListener(angles.Add);
            hinge.SnapGraphics.localEulerAngles = new Vector3(0f, 60f, 0f);
            Camera camera = new GameObject("Camera").AddComponent<Camera>();

            desktop.SetEventCamera(camera);
            desktop.Select(true);
            desktop.Activate(true);

            Assert.Equal(60f, hinge.SnapGraphics.localEulerAngles.y, 3);
            Assert.Empty(angles);

            // The cursor stands on the handle where it shows; a drag of one pixel turns the knob by less than a degree.
            Vector2 onHandle = Mouse.current.position.ReadValue();
            grip.OnDrag(new PointerEventData(EventSystem.current) { position = onHandle + Vector2.right, pointerPressRaycast = new RaycastResult { module = raycaster } });
            Assert.InRange(hinge.SnapGraphics.localEulerAngles.y, 58f, 62f);
        }
    }
}
