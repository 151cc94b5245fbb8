/*
 * Moves a transform to the Vector3 held by the parameter whenever the state changes, writing the
 * local or world position according to the chosen space. The target defaults to this component's
 * own transform when none is assigned, and inspector edits in play mode re-apply the value.
 */
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Echo.Scenario
{
   public class ParameterPositionTransform : ParameterComponent<Vector3Instance>
   {
      #region Public Interface

      public Transform TargetTransform => _targetTransform;

      public TransformSpace PositionSpace => _moveSpace;

      #endregion

      #region MonoBehaviour Functions

      [Header("Graphic Values")]
      [SerializeField]
      private Transform _targetTransform;
      [SerializeField]
      private TransformSpace _moveSpace;
      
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
         PositionTransform();
      }
      
      #endregion
      
      #region Internal

      private void PositionTransform()
      {
         // Falls back to this object's transform when no target is assigned.
         Transform target = transform;
         Vector3 newPosition = Instance.currentValue;
         if (_targetTransform != null)
         {
            target = _targetTransform;
         }
         // Only LOCAL and WORLD are handled; any other space leaves the position unchanged.
         switch (_moveSpace)
         {
            case TransformSpace.LOCAL:
               target.localPosition = newPosition;
               break;
            case TransformSpace.WORLD:
               target.position = newPosition;
               break;
         }
      }
      
      #endregion
   }
}
