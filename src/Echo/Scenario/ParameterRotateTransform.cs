/*
 * Rotates a transform around one local axis by an angle derived from the float parameter. The
 * angle comes either from segmented value ranges or from ParameterUtility.ScaleFloat mapping the
 * instance into the min and max angles. It is written as the whole local rotation. The target
 * defaults to this component's own transform, and inspector edits in play mode re-apply the value.
 */
using UnityEngine;

namespace Echo.Scenario
{   
    public class ParameterRotateTransform : ParameterComponent<FloatInstance>
    {
        #region MonoBehaviour Functions
            
        [Header("Graphic Values")]
        [SerializeField]
        private TransformAxis _axis;
        [SerializeField] 
        private ScalingMethod _scalingMethod;
        [SerializeField] 
        private float _minAngle;
        [SerializeField]
        private float _maxAngle;
        [SerializeField]
        private InstanceGraphicValueSegment[] _segmentedValues;
        [SerializeField]
        private Transform _transformToRotate;
        
        private void OnValidate()
        {
            if (Application.isPlaying == false || Instance.Controller == ParameterController.NONE)
            {
                return;
            }

            var change = ParameterStateChange.Editor(Instance.ControllerActorNumber);
            OnChangeStateRequest(change);
        }
      
        #endregion

        #region Parameter
            
        public override void OnChangeStateRequest(ParameterStateChange change)
        {
            UpdateAngle();
        }
      
        #endregion

        #region Internal

        private void UpdateAngle()
        {
            Transform target = transform;
            if (_transformToRotate != null)
            {
                target = _transformToRotate;
            }
            float newAngle = GetNewAngle();
            // The whole localRotation is replaced, so any rotation about other axes is lost. With
            // Y and an angle of 30, the result is a pure 30 degree turn about up, whatever the
            // earlier tilt was.
            switch (_axis)
            {
                case TransformAxis.X:
                    target.localRotation = Quaternion.AngleAxis(newAngle, Vector3.right);
                    break;
                case TransformAxis.Y:
                    target.localRotation = Quaternion.AngleAxis(newAngle, Vector3.up);
                    break;
                case TransformAxis.Z:
                    target.localRotation = Quaternion.AngleAxis(newAngle, Vector3.forward);
                    break;
            }
        }

        private float GetNewAngle()
        {
            // SEGMENTED maps the raw current value through the segments and ignores the min and
            // max angles. Other methods pass the whole instance together with the angle range.
            if (_scalingMethod == ScalingMethod.SEGMENTED)
            {
                return ParameterUtility.ScaleFloatSegmented(Instance.currentValue, _segmentedValues);
            }
            return ParameterUtility.ScaleFloat(Instance, _scalingMethod, _minAngle, _maxAngle);
        }
      
        #endregion
    }
}
