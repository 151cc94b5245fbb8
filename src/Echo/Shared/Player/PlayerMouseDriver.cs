/*
 * Turns look input into first-person mouse look: horizontal input turns the player transform and
 * vertical input tilts the camera within a limit. It is not a component; an owner passes in the
 * input options and calls its OnAwake, OnEnable, OnUpdate and other lifecycle methods. Look values
 * arrive through input action callbacks into _lookInput and are applied on each OnUpdate. The
 * callbacks are moved when the options are replaced and removed in OnDestroy.
 */
using Echo.Scenario.InputProviders;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Echo.Shared.Player
{
    public class PlayerMouseDriver : PlayerInputDriver
    {
        private CharacterController _characterController;
        
        
        private Transform _transform;
        private Transform _cameraTransform;
        private Vector2 _lookInput;
        private float _verticalRotation;
        
        public PlayerMouseDriver(PlayerInputControlOptions options) : base(options) { }
        
        public override void OnAwake(Transform transform, Camera camera)
        {
            _transform = transform;
            _characterController = transform.gameObject.GetComponent<CharacterController>();
            // The CharacterController stays disabled while this driver exists and is re-enabled in
            // OnDestroy.
            _characterController.enabled = false;

            _cameraTransform = camera.transform;

            // Subscribed here rather than in OnEnable, so OnDisable only stops the actions while
            // the handlers stay attached until OnDestroy or an options override.
            options.lookAction.action.performed += UpdateLookInput;
            options.lookAction.action.canceled += CancelLookInput;
            
            // The camera starts level, matching the initial _verticalRotation of 0.
            _cameraTransform.localRotation = Quaternion.identity;
        }
        
        public override void OnEnable()
        {
            base.OnEnable();
            options.moveAction.action.Enable();
            options.lookAction.action.Enable();
            options.jumpAction.action.Enable();
            options.sprintAction.action.Enable();
            options.offsetAction.action.Enable();
        }
        
        public override void OnDisable()
        {
            base.OnDisable();
            options.moveAction.action.Disable();
            options.lookAction.action.Disable();
            options.jumpAction.action.Disable();
            options.sprintAction.action.Disable();
            options.offsetAction.action.Disable();
        }
        
        protected override void OnInputControlOptionsOverride(PlayerInputControlOptions previousOptions,
            PlayerInputControlOptions newOptions)
        {
            // Moves the handlers so that only the new look action feeds _lookInput.
            previousOptions.lookAction.action.performed -= UpdateLookInput;
            previousOptions.lookAction.action.canceled -= CancelLookInput;
            
            newOptions.lookAction.action.performed += UpdateLookInput;
            newOptions.lookAction.action.canceled += CancelLookInput;
        }
        
        public override void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            base.SetPositionAndRotation(position, rotation);
            
            // Writes the transform directly, after the base class has handled the same call.
            _transform.position = position;
            _transform.rotation = rotation;
        }

        public override void OnUpdate(Transform transform)
        {
            Look(transform);
        }

        public override void OnLateUpdate(Transform transform) { }

        public override void OnDestroy()
        {
            base.OnDestroy();
            
            _characterController.enabled = true;
            
            options.lookAction.action.performed -= UpdateLookInput;
            options.lookAction.action.canceled -= CancelLookInput;
        }
        
        public override void Reset()
        {
            base.Reset();
            _verticalRotation = 0f;
            // Resets both the accumulated pitch and the camera, so the next Look starts from
            // level.
            _cameraTransform.localRotation = Quaternion.identity;
        }

        private void Look(Transform transform)
        {
            // Rotate body left/right
            float rotationAmountY = _lookInput.x * options.lookSensitivity;
            // Example: sensitivity 0.1 and input (20, 5) turn the body by 2 degrees and lower
            // _verticalRotation by 0.5, which tilts the camera upward.
            transform.Rotate(0, rotationAmountY, 0);

            // Rotate camera up/down (limit the vertical rotation)
            _verticalRotation -= _lookInput.y * options.lookSensitivity;
            // With a limit of 80, the pitch stays between -80 and 80 degrees however long input
            // continues.
            _verticalRotation = Mathf.Clamp(_verticalRotation, -options.lookVerticalLimit, options.lookVerticalLimit);
            _cameraTransform.localRotation = Quaternion.Euler(_verticalRotation, 0, 0);
        }
        
        /// <summary>
        /// Keeps the last performed value until a cancel sets it to zero; Look applies it on every
        /// update.
        /// </summary>
        private void UpdateLookInput(InputAction.CallbackContext context) =>
            _lookInput = context.ReadValue<Vector2>();
        
        private void CancelLookInput(InputAction.CallbackContext context) =>
            _lookInput = Vector2.zero;
    }
}
