/*
 * Sets one axis of a transform's position, in local or world space, from a float parameter. This
 * happens on every state change and on inspector edits in play mode. The value is either scaled
 * into the min..max axis range or taken from the segment table, and the other two axes keep their
 * current values. The target, axis and space are exposed read-only.
 */
using System;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Echo.Scenario
{
    public class ParameterMoveTransform : ParameterComponent<FloatInstance>
    {
        [Header("Graphic Values")]
        [SerializeField]
        private TransformAxis _axis;
        [SerializeField]
        private TransformSpace _moveSpace;
        [SerializeField]
        private ScalingMethod _scalingMethod;
        [SerializeField]
        private float _minAxisValue;
        [SerializeField]
        private float _maxAxisValue;
        [SerializeField]
        private InstanceGraphicValueSegment[] _segmentedValues;
        [SerializeField]
        private Transform _targetTransform;

        public Transform TargetTransform => _targetTransform;
        public TransformAxis Axis => _axis;
        public TransformSpace MoveSpace => _moveSpace;

        private void OnValidate()
        {
            if (!Application.isPlaying || Instance.Controller == ParameterController.NONE)
            {
                return;
            }
            MoveTransform();
        }

        public override void OnChangeStateRequest(ParameterStateChange change)
        {
            MoveTransform();
        }

        private void MoveTransform()
        {
            // Moves this component's own transform unless a separate target is assigned.
            Transform graphicTransform = transform;
            if (_targetTransform != null)
            {
                graphicTransform = _targetTransform;
            }
            float axisUpdate = GetAxisUpdate();
            // A space other than LOCAL or WORLD leaves the transform untouched, while an unknown
            // axis throws in GetMovedPosition.
            switch (_moveSpace)
            {
                case TransformSpace.LOCAL:
                    graphicTransform.localPosition = GetMovedPosition(graphicTransform.localPosition, axisUpdate);
                    break;
                case TransformSpace.WORLD:
                    graphicTransform.position = GetMovedPosition(graphicTransform.position, axisUpdate);
                    break;
            }
        }

        private float GetAxisUpdate()
        {
            if (_scalingMethod == ScalingMethod.SEGMENTED)
            {
                // Segmented mode ignores the min and max axis values and uses only the segment
                // table.
                return ParameterUtility.ScaleFloatSegmented(Instance.currentValue, _segmentedValues);
            }
            float newValue = ParameterUtility.ScaleFloat(Instance, _scalingMethod, _minAxisValue, _maxAxisValue);
            return newValue;
        }

        /// <summary>
        /// Vector3 is a struct, so changing the copy does not affect the transform until the caller
        /// assigns the result back.
        /// </summary>
        private Vector3 GetMovedPosition(Vector3 original, float axisUpdate)
        {
            switch (_axis)
            {
                case TransformAxis.X:
                    original.x = axisUpdate;
                    return original;
                case TransformAxis.Y:
                    original.y = axisUpdate;
                    return original;
                case TransformAxis.Z:
                    original.z = axisUpdate;
                    return original;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }
    }
}
