/*
 * Drives a lever through an on-screen slider while the desktop player interacts with it.
 * Activation shows the slider's canvas, points it at the event camera, sets the slider from the
 * lever's current position without raising its event, and gives it mouse focus. From then on, each
 * ValueChanged from the slider moves the lever. Deactivation only hides the slider object.
 */
using BNG;
using UnityEngine;

namespace Echo.Shared.Player
{
    public class DesktopHandleInteractionProvider : DesktopInteractionProvider
    {
        [Header("Handle Settings")]
        [SerializeField] private GameObject _interactionSliderObject;
        [SerializeField] private Lever _lever;
        
        private SliderInputProvider _slider;
        private Canvas _canvas;
        
        public override bool IsBeingInteractedWith => _slider.IsBeingInteractedWith;

        protected override void Awake()
        {
            base.Awake();
            _slider = _interactionSliderObject.GetComponentInChildren<SliderInputProvider>();
            _canvas = _interactionSliderObject.GetComponent<Canvas>();
        }

        private void OnEnable()
        {
            // Relies on Awake having set _slider; Unity runs Awake before OnEnable on the same
            // object.
            _slider.ValueChanged += OnSliderValueChanged;
        }
        
        private void OnDisable()
        {
            _slider.ValueChanged -= OnSliderValueChanged;
        }

        private void OnSliderValueChanged(float value)
        {
            // Treats the value as a 0–1 fraction of the lever's X rotation range; Mathf.Lerp
            // clamps anything outside that range to the ends.
            var newAngle = Mathf.Lerp(_lever.MinimumXRotation, _lever.MaximumXRotation, value);
            _lever.SetLeverAngle(newAngle);
        }

        private void SetSliderValueFromLever()
        {
            // LeverPercentage is scaled by 0.01, so a lever at 75 sets the slider to 0.75.
            var value = _lever.LeverPercentage * 0.01f;
            _slider.SetValueWithoutNotify(value);
        }

        protected override void OnSelect() { }
        protected override void OnDeselect() { }

        protected override void OnActivate(Camera eventCamera)
        {
            _interactionSliderObject.gameObject.SetActive(true);
            _canvas.worldCamera = eventCamera;
            // Set after the canvas is shown and before the slider is selected, so the slider
            // starts at the lever's angle rather than its last value.
            SetSliderValueFromLever();
            _slider.SelectWithMouse(eventCamera);
        }

        protected override void OnDeactivate()
        {
            _interactionSliderObject.gameObject.SetActive(false);
        }
    }
}
