/*
 * Lets the desktop player press a physical button by pushing its Rigidbody on every physics step
 * while the provider is activated. The press direction is given in the Rigidbody's local space and
 * converted to world space once, in Awake. The provider signals that it is done through
 * RequiresAutomaticDeactivation as soon as the left mouse button is released.
 */
using Echo.Shared;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Echo.Shared.Player
{
    public class DesktopButtonInteractionProvider : DesktopInteractionProvider
    {
        [Header("Button Settings")]
        [SerializeField, Min(1.0f)] private float _pressForce = 5.0f;
        [SerializeField] private Vector3 _pressDirection = Vector3.down;
        [SerializeField] private ForceMode _forceMode = ForceMode.Impulse;
        [SerializeField] private Rigidbody _rigidbody;
        
        private Vector3 _worldPressDirection;
        
        public override bool RequiresAutomaticDeactivation => !Mouse.current.leftButton.isPressed;
        public override bool IsBeingInteractedWith => false;

        protected override void Awake()
        {
            base.Awake();
            
            // Computed only once, so later rotation of the Rigidbody does not change the push
            // direction; normalizing leaves _pressForce alone to set the strength.
            _worldPressDirection = _rigidbody.transform.TransformDirection(_pressDirection.normalized);
        }

        private void FixedUpdate()
        {
            if (!Activated) return;

            _rigidbody.AddForce(_worldPressDirection * _pressForce, _forceMode);
        }

        protected override void OnSelect() { }
        protected override void OnDeselect() { }
        
        protected override void OnActivate(Camera eventCamera) { }
        protected override void OnDeactivate() { }
    }
}
