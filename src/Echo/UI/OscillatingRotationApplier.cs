/*
 * Button feedback that spins a target about its local Z axis at a speed that rises and falls over
 * time. Enable(true) records the start rotation and resets the clock, Update turns the target each
 * frame while enabled, and Enable(false) stops it and restores the recorded rotation. A curve maps
 * progress within each half-cycle to a blend between the minimum and maximum speeds.
 */
using UnityEngine;

namespace Echo.UI
{
    public class OscillatingRotationApplier : ButtonFeedback
    {
        [Header("References")]
        [SerializeField] private Transform _target;
        [SerializeField] private bool _startOnAwake;

        [Header("Oscillation Settings")]
        [SerializeField, Tooltip("Minimum speed of rotation in degrees per second")]
        private float _minSpeed = 120f;

        [SerializeField, Tooltip("Maximum speed of rotation in degrees per second")]
        private float _maxSpeed = 300f;

        [SerializeField, Tooltip("Duration of one full oscillation cycle in seconds (fast->slow->fast)")]
        private float _cycleDuration = 2f;

        [SerializeField, Tooltip("Animation curve to control how the speed oscillates. X = [0..1] over half-cycle")]
        private AnimationCurve _speedOscillationCurve;

        private float _time;
        private bool _update;
        private Quaternion _initialRotation;

        /// <summary>
        /// A missing or empty curve is replaced before any Update runs, and the start-on-awake
        /// option lets the effect run without a button call.
        /// </summary>
        private void Awake()
        {
            if (_speedOscillationCurve == null || _speedOscillationCurve.length == 0)
            {
                SetDefaultCurve();
            }

            if (_startOnAwake)
            {
                Enable(true);
            }
        }

        /// <summary>
        /// When enabling with no target, it logs and returns before touching _update, so the
        /// applier keeps its previous state. Disabling restores the rotation saved by the last
        /// enable.
        /// </summary>
        public override void Enable(bool value)
        {
            base.Enable(value);

            if (value && _target == null)
            {
                Debug.LogError("Target Transform is not set for OscillatingRotationApplier!");
                return;
            }

            _update = value;

            if (value)
            {
                _time = 0f;
                _initialRotation = _target.rotation;
                return;
            }

            _target.rotation = _initialRotation;
        }

        private void Update()
        {
            if (!_update)
            {
                return;
            }

            _time += Time.deltaTime;

            // PingPong takes progress from 0 to 1 and back, one leg per half-cycle. Example with
            // the defaults: at 0.5 s, progress is 0.5, the curve gives 0 and speed is 120; at 1 s,
            // progress is 1, the curve gives 1 and speed is 300. Lerp clamps curve values to the
            // range 0 to 1.
            var halfCycleProgress = Mathf.PingPong(_time / (_cycleDuration * 0.5f), 1f);
            var curveValue = _speedOscillationCurve.Evaluate(halfCycleProgress);
            var speed = Mathf.Lerp(_minSpeed, _maxSpeed, curveValue);

            // Rotates by a negative angle about local Z, scaled by frame time: at 300 degrees per
            // second and 0.02 s, that is 6 degrees.
            _target.Rotate(0f, 0f, -speed * Time.deltaTime, Space.Self);
        }

        /// <summary>
        /// The default curve starts at 1, dips to 0 at the midpoint and returns to 1, so each
        /// half-cycle goes fast, slow, fast.
        /// </summary>
        private void SetDefaultCurve()
        {
            _speedOscillationCurve = new AnimationCurve(
                new Keyframe(0f, 1f, -2f, -2f),
                new Keyframe(0.5f, 0f, 0f, 0f),
                new Keyframe(1f, 1f, 2f, 2f));
        }
    }
}
