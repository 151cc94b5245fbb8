/*
 * Makes a legacy Animation clip follow the Euler angle of a transform on one axis, and stops the
 * clip once the angle has stayed still for a few frames. LateUpdate compares each frame's angle
 * with the last one that changed. A change updates the clip and resets the still-frame counter. An
 * unchanged angle keeps updating the clip only until the counter reaches _lossyFrames, and after
 * that the animation is stopped. The readiness flag is checked inside UpdateAnimation, so the
 * counting in LateUpdate runs even when setup failed.
 */
using UnityEngine;

namespace Echo.Shared.Environment
{
    public class RotationAnimationSynchronizer : MonoBehaviour
    {
        [Header("References")]
        [SerializeField] private Transform _translationTarget;
        [SerializeField] private Animation _animationTarget;

        [Header("Settings")]
        [SerializeField] private string _animationClipName;
        [SerializeField] private Space _rotationSpace = Space.Self;
        [SerializeField] private Scenario.TransformAxis _rotationAxis;
        [SerializeField] private float _minRotation;
        [SerializeField] private float _maxRotation;
        /// <summary>
        /// Number of unchanged frames allowed before the animation stops. With 3, the first and
        /// second unchanged frames still update the clip and the third stops it.
        /// </summary>
        [SerializeField] private int _lossyFrames = 3;

        private bool _isSynchronizationReady;
        private int _currentLossyFrame;
        private float _previousRotation;

        private void Awake()
        {
            Initialize();
        }

        private void OnEnable()
        {
            // Restarts the still-frame count whenever the component is re-enabled.
            _currentLossyFrame = 0;
        }

        private void LateUpdate()
        {
            var rotation = GetCurrentRotation();

            // Exact float comparison, so any change in the angle at all counts as movement and
            // resets the count.
            if (rotation == _previousRotation)
            {
                _currentLossyFrame++;

                if (_currentLossyFrame < _lossyFrames)
                    UpdateAnimation(rotation);
                else if (_animationTarget.isPlaying)
                    _animationTarget.Stop();
            }
            else
            {
                UpdateAnimation(rotation);

                // Only a changed angle is stored, so the count measures consecutive frames without
                // change.
                _previousRotation = rotation;
                _currentLossyFrame = 0;
            }
        }

        private void UpdateAnimation(float rotation)
        {
            if (!_isSynchronizationReady) return;

            var angle = ClampAngle(rotation);
            // Example: limits of -90 and 90 with an angle of -45 give a factor of 0.25.
            var blendFactor = Mathf.InverseLerp(_minRotation, _maxRotation, angle);
            var clipLength = _animationTarget[_animationClipName].length;
            var targetTime = Mathf.Lerp(0f, clipLength, blendFactor);

            _animationTarget[_animationClipName].time = targetTime;

            if (!_animationTarget.isPlaying) _animationTarget.Play(_animationClipName);
        }

        private void Initialize()
        {
            if (_translationTarget == null || _animationTarget == null)
            {
                return;
            }

            if (string.IsNullOrEmpty(_animationClipName))
            {
                return;
            }

            if (_animationTarget[_animationClipName] == null)
            {
                return;
            }

            _isSynchronizationReady = true;
        }

        private float GetCurrentRotation()
        {
            switch (_rotationSpace)
            {
                case Space.World:
                    return _translationTarget.eulerAngles[(int)_rotationAxis];
                case Space.Self:
                    return _translationTarget.localEulerAngles[(int)_rotationAxis];
                default:
                    return 0f;
            }
        }

        private float ClampAngle(float angle)
        {
            // Unity reports Euler angles from 0 to 360, and mapping anything above 180 into the
            // negative range lets negative limits work. For example, 350 becomes -10 before
            // clamping.
            if (angle > 180f) angle -= 360f;

            return Mathf.Clamp(angle, _minRotation, _maxRotation);
        }
    }
}
