/*
 * Makes a legacy Animation clip follow how far a transform has moved along one axis, using the
 * clip as a pose that tracks position instead of playing over time. Awake runs the setup checks
 * once, and LateUpdate does nothing unless all of them passed. Each LateUpdate reads the chosen
 * world or local position component, clamps it into the min–max range and turns it into a 0–1
 * fraction. It then sets the clip time to that fraction of the clip's length and starts the clip
 * if it is stopped.
 */
using UnityEngine;

namespace Echo.Shared.Environment
{
    public class MovementAnimationSynchronizer : MonoBehaviour
    {
        [Header("References")]
        [SerializeField] private Transform _translationTarget;
        [SerializeField] private Animation _animationTarget;

        [Header("Settings")]
        [SerializeField] private string _animationClipName;
        [SerializeField] private Space _moveSpace = Space.Self;
        [SerializeField] private Scenario.TransformAxis _moveAxis;
        [SerializeField] private float _minPosition;
        [SerializeField] private float _maxPosition;

        /// <summary>
        /// Set only by Initialize, which runs only from Awake, so if a reference or the clip is
        /// missing at that point the component stays idle from then on.
        /// </summary>
        private bool _isSynchronizationReady;

        private void Awake()
        {
            Initialize();
        }

        private void LateUpdate()
        {
            if (!_isSynchronizationReady) return;

            var position = Mathf.Clamp(GetCurrentPosition(), _minPosition, _maxPosition);
            // Example: min 0, max 2 and a position of 0.5 give a factor of 0.25, so a 4 second
            // clip is placed at 1 second.
            var blendFactor = Mathf.InverseLerp(_minPosition, _maxPosition, position);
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

        private float GetCurrentPosition()
        {
            switch (_moveSpace)
            {
                case Space.World:
                    // The axis enum's integer value is used as the Vector3 component index.
                    return _translationTarget.position[(int)_moveAxis];
                case Space.Self:
                    return _translationTarget.localPosition[(int)_moveAxis];
                default:
                    return 0f;
            }
        }
    }
}
