/*
 * Spreads a row of transforms along one local axis like a telescoping stack, driven by a float
 * parameter. The value is turned into a fraction of the parameter's range, then into a graphical
 * axis value between the min and max axis values, and then into a fraction of the extension span.
 * Each transform is placed that fraction of the way from the shared start to its own end position.
 * The end positions are built in Start, and OnValidate waits until they exist before replaying the
 * current value.
 */
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Echo.Scenario
{
    public class ParameterExtendTransforms : ParameterComponent<FloatInstance>
    {
        [Header("Graphic Values")]
        [SerializeField]
        private TransformAxis _axis;
        [SerializeField]
        [Tooltip("The min value used to translate from instance to graphical value.")]
        private float _minAxisValue;
        [SerializeField]
        [Tooltip("The max value used to translate from instance to graphical value.")]
        private float _maxAxisValue;
        [Space]
        [SerializeField]
        [Tooltip("The actual axis value where the extension starts.")]
        private float _extendStartAxisValue;
        [SerializeField]
        [Tooltip("The actual axis value where the extension ends.")]
        private float _extendEndAxisValue;
        [SerializeField]
        private Transform[] _transforms;

        private float[] _extendEndAxisPositions;
        /// <summary>
        /// True once Start has filled the per-transform end positions.
        /// </summary>
        private bool _Initialized => _extendEndAxisPositions != null;

        private void Start()
        {
            SetMaxAxisPositions();
        }

        private void OnValidate()
        {
            // Only in play mode and only when the parameter has a controller: inspector edits then
            // re-apply the current value as an editor change.
            if (!Application.isPlaying || Instance.Controller == ParameterController.NONE)
            {
                return;
            }
            if (!_Initialized)
            {
                return;
            }
            ParameterStateChange change = ParameterStateChange.Editor(Instance.ControllerActorNumber);
            OnChangeStateRequest(change);
        }

        public override void OnChangeStateRequest(ParameterStateChange change)
        {
            float instanceValue = Instance.currentValue;
            ExtendTransforms(instanceValue);
        }

        private void ExtendTransforms(float instanceValue)
        {
            // Example: instance range 0..10 with value 5 gives 0.5, axis range 0..2 gives 1, and
            // extension span 0..4 gives 0.25. InverseLerp clamps, so values outside a range stop
            // at 0 or 1.
            float instancePercentage = Mathf.InverseLerp(Instance.minValue, Instance.maxValue, instanceValue);
            float graphicalValue = Mathf.Lerp(_minAxisValue, _maxAxisValue, instancePercentage);
            float wantedPositionPercentage = Mathf.InverseLerp(_extendStartAxisValue, _extendEndAxisValue, graphicalValue);
            MoveTransformsTowardsPosition(wantedPositionPercentage);
        }

        private void MoveTransformsTowardsPosition(float percentage)
        {
            for (int i = 0; i < _transforms.Length; i++)
            {
                // Each transform moves from the common start toward its own end, so at 0 all of
                // them sit at the start and at 1 they are spread out.
                float axisPosition = Mathf.Lerp(_extendStartAxisValue, _extendEndAxisPositions[i], percentage);
                Vector3 localPosition = _transforms[i].localPosition;
                // Only the chosen axis is overwritten; the other two local coordinates keep their
                // current values.
                switch (_axis)
                {
                    case TransformAxis.X:
                        localPosition.x = axisPosition;
                        break;
                    case TransformAxis.Y:
                        localPosition.y = axisPosition;
                        break;
                    case TransformAxis.Z:
                        localPosition.z = axisPosition;
                        break;
                }
                _transforms[i].localPosition = localPosition;
            }
        }

        private void SetMaxAxisPositions()
        {
            float range = _extendEndAxisValue - _extendStartAxisValue;
            _extendEndAxisPositions = new float[_transforms.Length];
            for (int i = 0; i < _extendEndAxisPositions.Length; i++)
            {
                // The fraction falls by 1/n per index. With 4 transforms and a span from 0 to 8,
                // the end positions are 8, 6, 4 and 2, so the first transform travels furthest.
                float positionPercentage = 1f - (i / (float) _transforms.Length);
                float endPosition = _extendStartAxisValue + range * positionPercentage;
                _extendEndAxisPositions[i] = endPosition;
            }
        }
    }
}
