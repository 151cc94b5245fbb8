/*
 * Scales a transform along one axis, or uniformly, from the float parameter. The value becomes a
 * scale either through segmented ranges or through ParameterUtility.ScaleFloat with the min and
 * max scale, and is then written into the local scale. Single-axis modes keep the other two
 * components as they were. The target defaults to this component's own transform, and inspector
 * edits in play mode re-apply the value.
 */
using UnityEngine;

namespace Echo.Scenario
{   
    public class ParameterScaleTransform : ParameterComponent<FloatInstance>
    {
        #region Public Interface
        
        public Transform TargetTransform => _targetTransform;

        #endregion

        #region MonoBehaviour Functions

        /// <summary>
        /// Axis choice; UNIFORM writes the same value to all three components.
        /// </summary>
        private enum Axis
        {
            [InspectorName("x")]
            X,

            [InspectorName("y")]
            Y,

            [InspectorName("z")]
            Z,

            [InspectorName("xyz")]
            UNIFORM
        }

        [Header("Graphic Values")]
        [SerializeField]
        private Axis _axis = Axis.UNIFORM;
        [SerializeField] 
        private ScalingMethod _scalingMethod;
        [SerializeField] 
        private float _minScale;
        [SerializeField]
        private float _maxScale;
        [SerializeField]
        private InstanceGraphicValueSegment[] _segmentedValues;
        [SerializeField]
        private Transform _targetTransform;
      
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
            ScaleTransform();
        }
        
        #endregion
      
        #region Internal

        private void ScaleTransform()
        {
            Transform target = transform;
            if (_targetTransform != null)
            {
                target = _targetTransform;
            }
            float axisUpdate = GetAxisUpdate();
            // Starting from the current scale keeps untouched axes. A scale of (1, 2, 3) with Y
            // and a value of 5 becomes (1, 5, 3), while UNIFORM gives (5, 5, 5).
            Vector3 currentScale = target.localScale;        
            switch (_axis)
            {
                case Axis.X:
                    currentScale.x = axisUpdate;
                    break;

                case Axis.Y:
                    currentScale.y = axisUpdate;
                    break;

                case Axis.Z:
                    currentScale.z = axisUpdate;
                    break;
            
                case Axis.UNIFORM:
                    currentScale = new Vector3(axisUpdate, axisUpdate, axisUpdate);
                    break;
            }

            target.localScale = currentScale;
        }

        private float GetAxisUpdate()
        {
            // Segmented mode ignores the min and max scale and maps the raw value through the
            // segments instead.
            if (_scalingMethod == ScalingMethod.SEGMENTED)
            {
                return ParameterUtility.ScaleFloatSegmented(Instance.currentValue, _segmentedValues);
            }
            return ParameterUtility.ScaleFloat(Instance, _scalingMethod, _minScale, _maxScale);
        }
        
        #endregion
    }
}
