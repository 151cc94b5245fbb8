/*
 * Base for constraints on a parameter component. Evaluate runs the subclass's OnEvaluate and
 * stores the result in IsActive. An optional input action calls Remove on the linked component,
 * but only while that stored result is true. Subclasses that override OnEnable and OnDisable call
 * the base versions to keep the remove action wired.
 */
using UnityEngine;
using UnityEngine.InputSystem;

namespace Echo.Scenario.Constraints
{
    public abstract class ParameterConstraint : MonoBehaviour
    {
        /// <summary>
        /// Holds the result of the most recent Evaluate; it is false until the first evaluation.
        /// </summary>
        public bool IsActive { get; private set; }
        
        [Header("Base Settings")]
        [SerializeField]
        [Tooltip("Optional action to remove the constraint using device input.")]
        private InputAction _removeAction;
        
        /// <summary>
        /// Set on link and cleared before unlink; this is the component the input action passes to
        /// Remove.
        /// </summary>
        private ParameterComponentBase _parameterComponent;
        
        protected virtual void OnEnable()
        {
            // The remove action is optional, so an unassigned field skips enabling and
            // subscribing.
            if (_removeAction == null)
            {
                return;
            }
            
            _removeAction.Enable();
            _removeAction.started += OnRemoveAction;
        }

        protected virtual void OnDisable()
        {
            if (_removeAction == null)
            {
                return;
            }
            
            _removeAction.started -= OnRemoveAction;
            _removeAction.Disable();
        }
        
        public virtual void OnLinkedToComponent(ParameterComponentBase parameterComponent)
        {
            _parameterComponent = parameterComponent;
        }

        public virtual void OnBeforeUnlinkFromComponent(ParameterComponentBase parameterComponent)
        {
            _parameterComponent = null;
        }

        public virtual void OnReInitialize(ParameterComponentBase parameterComponent) { }
        
        public abstract void OnValueUpdate(ParameterComponentBase parameterComponent);
        
        public bool Evaluate(ParameterComponentBase parameterComponent)
        {
            IsActive = OnEvaluate(parameterComponent);
            return IsActive;
        }
        
        protected abstract bool OnEvaluate(ParameterComponentBase parameterComponent);

        public abstract void Remove(ParameterComponentBase parameterComponent);

        #region PRIVATE METHODS
        
        private void OnRemoveAction(InputAction.CallbackContext obj)
        {
            // Presses are ignored while the last evaluation was inactive.
            if (!IsActive)
            {
                return;
            }

            Remove(_parameterComponent);
        }
        
        #endregion
    }
}
