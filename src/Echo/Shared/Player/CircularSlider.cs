/*
 * Turns pointer drags into a rotation of a handle around a pivot and reports the result as a
 * slider value. UpdateRotationFromDrag converts the pointer position to an angle and then to a 0–1
 * percentage, which it stores in _percentage. UpdateRotationFromValue maps that percentage onto
 * the _minAngle.._maxAngle arc, rotates _handleOrigin and, unless told not to, calls
 * OnValueChanged. SetValueWithoutNotify follows the same path from outside with notification off,
 * and OnValidate replays it in the editor.
 */
using UnityEngine;
using UnityEngine.UI;
using Math = System.Math;

namespace Echo.Shared.Player
{
    public class CircularSlider : SliderInputProvider
    {
        [Header("Settings")]
        [SerializeField, Range(0.0f, 1.0f)] private float _percentage = 0.5f;
        
        [SerializeField, Range(-360.0f, 360.0f)] private float _maxAngle = 180.0f;
        
        [Header("References")]
        [SerializeField] private RectTransform _handleOrigin;
        [SerializeField, Range(-360.0f, 360.0f)] private float _minAngle;
        [SerializeField] private bool _useWholeNumbers;
        [SerializeField] private int _minValue;
        [SerializeField] private int _maxValue;
        
        private RectTransform _knobRect;
        
        public override bool WholeNumbers => _useWholeNumbers;
        public override RectTransform HandleRect => _knobRect;
        

        private void Awake()
        {
            // HandleRect becomes the first Image found on _handleOrigin or its children, so the
            // origin needs one before Awake runs.
            _knobRect = _handleOrigin.GetComponentInChildren<Image>().rectTransform;
        }

        private void OnValidate()
        {

            // Outside play mode, previews the rotation for the inspector value; this call leaves
            // notify at its default of true.
            if (!Application.isPlaying)
            {
                UpdateRotationFromValue(_percentage);
            }
        }

        public void UpdateRotationFromDrag(UnityEngine.EventSystems.PointerEventData eventData)
        {
            // Convert the screen position to a local position in the parent RectTransform
            RectTransformUtility.ScreenPointToLocalPointInRectangle((RectTransform)transform, eventData.position, eventData.pressEventCamera, out Vector2 localPoint);
            
            // Calculate the angle of the pointer relative to the center of the slider
            float angle = Mathf.Atan2(-localPoint.y, localPoint.x) * Mathf.Rad2Deg - 90f;
            
            // Normalize the angle to the range [0, 360]
            if (angle < 0)
            {
                angle += 360f;
            }
            
            // Clamp the angle to the specified range
            float percentage = Mathf.Clamp01(Mathf.InverseLerp(_minAngle, _maxAngle, -angle));
            
            // Refuses a jump straight from one end of the arc to the other, as when the pointer
            // passes an end and the clamp flips between 0 and 1.
            if (percentage == 0.0f && _percentage == 1.0f || percentage == 1.0f && _percentage == 0.0f) return;

            _percentage = percentage;
            
            UpdateRotationFromValue(_percentage);
        }
        
        
        private void UpdateRotationFromValue(float percentage, bool notify = true)
        {
            // Map the percentage to the angle range [min, max]
            var mappedValue = Mathf.Lerp(_minAngle, _maxAngle, percentage);
            
            if (_useWholeNumbers)
            {
                var adjustedMaxAngle = _maxValue - _minValue;
                // Math.Round uses its default round-half-to-even rule, so 2.5 becomes 2. Example:
                // _minValue 0, _maxValue 10 and percentage 0.33 give 3, a snapped percentage of
                // 0.3, the handle at 30% of the arc, and a reported value of 3.
                var wholeNumberValue = (int)Math.Round(Mathf.Lerp(0, adjustedMaxAngle, percentage));
                var wholeNumberPercentage = wholeNumberValue / (float)adjustedMaxAngle;
                var wholeNumberMappedValue = Mathf.Lerp(_minAngle, _maxAngle, wholeNumberPercentage);
                
                _handleOrigin.localRotation = Quaternion.Euler(0, 0, wholeNumberMappedValue);
                if (notify) OnValueChanged(wholeNumberValue + _minValue);
                return;
            }

            // Update the rotation of the slider
            _handleOrigin.localRotation = Quaternion.Euler(0, 0, mappedValue);
            // Map the inverted percentage to [-180, 180]
            var mappedValue2 = Mathf.Lerp(-180, 180, 1 - percentage);
            if (notify) OnValueChanged(mappedValue2);
        }

        public override void SetValueWithoutNotify(float value)
        {
            if (_useWholeNumbers)
            {
                Debug.Log($"Setting value without notify: {value} (whole numbers enabled)");
                // In whole-number mode the incoming value is in _minValue.._maxValue units and
                // becomes a percentage, so 4 in 0..10 gives 0.4; otherwise the value is used as
                // the percentage directly.
                value = Mathf.InverseLerp(_minValue, _maxValue, value);
                Debug.Log($"Value after conversion: {value}");
            }
            
            _percentage = value;
            UpdateRotationFromValue(value, false);
        }
    }
}
