/*
 * Connects a HingeHelper to a rotary knob input. Hinge angles are reported as physical updates
 * normalised to between -180 and 180 degrees, with changes under 0.01 degrees dropped. Depending
 * on the hinge's snap setting, it listens either to continuous hinge changes or to snap changes.
 * Snap values are built from the hinge joint's limits, and OverrideState turns the hinge without
 * reporting the change back as physical input.
 */
using Echo.Scenario.InputProviders;
using UnityEngine;

namespace Echo.Shared.ThirdParty.VRIF
{
    public class VRIFRotaryKnobInputProvider : RotaryKnobInputProvider
    {
        [Header("References")]
        [SerializeField] private BNG.HingeHelper _hingeHelper;

        /// <summary>
        /// Cached in Awake so IsSmooth gives the same answer in OnEnable and OnDisable during play,
        /// and the listener removed matches the one added.
        /// </summary>
        private bool _snapsToDegrees;
        private bool _isOverridingState = false;

        /// <summary>
        /// Starting at infinity makes the first hinge update always pass the threshold check.
        /// </summary>
        private float _previousUpdateAngle = float.PositiveInfinity;

        public override GameObject[] InputObjects => new[] { _hingeHelper.gameObject };

        /// <summary>
        /// Outside play mode Awake has not run, so the hinge helper is read directly. A missing
        /// helper counts as smooth.
        /// </summary>
        public override bool IsSmooth => Application.isPlaying
                                       ? !_snapsToDegrees
                                       : _hingeHelper == null || !_hingeHelper.SnapToDegrees;

        private const float DIFFERENCE_THRESHOLD = 0.01f;

        private void Awake()
        {
            _snapsToDegrees = _hingeHelper.SnapToDegrees;
        }

        private void OnEnable()
        {
            if (IsSmooth)
            {
                _hingeHelper.onHingeChange.AddListener(OnHingeUpdate);
            }
            else
            {
                _hingeHelper.onHingeSnapChange.AddListener(OnHingeUpdate);
            }
        }

        private void OnDisable()
        {
            if (IsSmooth)
            {
                _hingeHelper.onHingeChange.RemoveListener(OnHingeUpdate);
            }
            else
            {
                _hingeHelper.onHingeSnapChange.RemoveListener(OnHingeUpdate);
            }
        }

        public override void OverrideState(float newValue)
        {
            // Wraps the value once into the hinge helper's range, for example -90 becomes 270 and
            // 400 becomes 40.
            if (newValue < 0) newValue += 360f;
            else if (newValue > 360f) newValue -= 360f;

            // Set before turning the hinge so the callback this triggers is not reported as
            // physical input.
            _isOverridingState = true;
            _hingeHelper.OnSnapChange(newValue);
        }

        public override AngleSnapValue[] GetAngleSnapValues()
        {
            if (_hingeHelper == null)
            {
                return System.Array.Empty<AngleSnapValue>();
            }

            GetAnglesFromHingeJoint(out var minAngle, out var maxAngle);
            float snapDegrees = _hingeHelper.SnapDegrees;
            // One value per step from the minimum, plus the minimum itself. For example, limits of
            // -90 to 90 with 45-degree snaps give count 4 and five values: -90, -45, 0, 45, 90.
            int count = Mathf.CeilToInt((maxAngle - minAngle) / snapDegrees);

            var values = new AngleSnapValue[count + 1];

            for (int i = 0; i <= count; i++)
            {
                string id = GetSnapValueId(i);
                float value = minAngle + i * snapDegrees;

                values[i] = new(id, value);
            }

            return values;
        }

        private void OnHingeUpdate(float newAngle)
        {
            if (Mathf.Abs(newAngle - _previousUpdateAngle) >= DIFFERENCE_THRESHOLD)
            {
                // Maps angles into -180..180, for example 270 becomes -90.
                if (newAngle > 180f) newAngle -= 360f;
                else if (newAngle < -180f) newAngle += 360f;

                if (!_isOverridingState)
                {
                    InvokeOnUpdate(newAngle, ParameterInputSource.PHYSICAL);
                }

                _previousUpdateAngle = newAngle;
            }

            // Cleared after every callback, including ones dropped by the threshold, so only the
            // single callback after an override is suppressed.
            _isOverridingState = false;
        }

        private void GetAnglesFromHingeJoint(out float minAngle, out float maxAngle)
        {
            var joint = _hingeHelper.GetComponent<HingeJoint>();

            // With no joint, or with limits turned off, the full -180 to 180 range is assumed.
            if (joint == null || !joint.useLimits)
            {
                minAngle = -180;
                maxAngle = 180;
                return;
            }

            var limits = joint.limits;
            minAngle = limits.min;
            maxAngle = limits.max;
        }
    }
}
