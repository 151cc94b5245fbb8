/*
 * Adapts a standard Unity UI Slider to SliderInputProvider: its changes reach OnValueChanged only
 * while this component is enabled, and SetValueWithoutNotify and both properties pass straight
 * through to it.
 */
using UnityEngine;

namespace Echo.Shared.Player
{
    public class DefaultSlider : SliderInputProvider
    {
        [SerializeField] private UnityEngine.UI.Slider _slider;
        public override bool WholeNumbers => _slider.wholeNumbers;
        public override RectTransform HandleRect => _slider.handleRect;

        private void OnEnable()
        {
            _slider.onValueChanged.AddListener(OnValueChanged);
        }

        private void OnDisable()
        {
            _slider.onValueChanged.RemoveListener(OnValueChanged);
        }

        public override void SetValueWithoutNotify(float value)
        {
            _slider.SetValueWithoutNotify(value);
        }
    }
}
