/*
 * Keyboard-only driver where the horizontal move axis both moves the player sideways and turns
 * them, and the vertical axis moves them forward and back. Callbacks cache the move input, and
 * OnUpdate moves the CharacterController relative to the body's facing and rotates the body by the
 * horizontal input. Nothing in this driver changes vertical speed, so there is no jumping or
 * gravity.
 */
using UnityEngine;
using UnityEngine.InputSystem;

namespace Echo.Shared.Player
{
    public class PlayerKeyboardDriver : PlayerInputDriver
    {
        private Vector2 _moveInput;
        /// <summary>
        /// Only x and z are written here, so y stays 0 and the controller is never pushed
        /// vertically.
        /// </summary>
        private Vector3 _currentMovement = Vector3.zero;
        private CharacterController _characterController;

        public PlayerKeyboardDriver(PlayerInputControlOptions options) : base(options)
        {
        }

        public override void OnAwake(Transform transform, Camera camera)
        {
             _characterController = transform.gameObject.GetComponent<CharacterController>();

            options.moveAction.action.performed += UpdateMoveInput;
            options.moveAction.action.canceled += CancelMoveInput;
        }

        public override void OnEnable()
        {
            base.OnEnable();

            options.moveAction.action.Enable();
        }

        public override void OnDisable()
        {
            base.OnDisable();

            options.moveAction.action.Disable();
        }

        protected override void OnInputControlOptionsOverride(PlayerInputControlOptions previousOptions, PlayerInputControlOptions newOptions)
        {
            previousOptions.moveAction.action.performed -= UpdateMoveInput;
            previousOptions.moveAction.action.canceled -= CancelMoveInput;

            newOptions.moveAction.action.performed += UpdateMoveInput;
            newOptions.moveAction.action.canceled += CancelMoveInput;
        }

        public override void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            base.SetPositionAndRotation(position, rotation);

            // The controller is disabled around the transform write so it cannot override the
            // move; a controller that was already disabled stays disabled.
            if (_characterController.enabled)
            {
                _characterController.enabled = false;
                _characterController.transform.position = position;
                _characterController.transform.rotation = rotation;
                _characterController.enabled = true;
            }
            else
            {
                _characterController.transform.position = position;
                _characterController.transform.rotation = rotation;
            }
        }

        public override void OnUpdate(Transform transform)
        {
            Move(transform);
        }

        public override void OnLateUpdate(Transform transform)
        {
        }

        public override void OnDestroy()
        {
            base.OnDestroy();

            // Detaches the handlers from whichever options are current, which after an override
            // are the replacement options.
            options.moveAction.action.performed -= UpdateMoveInput;
            options.moveAction.action.canceled -= CancelMoveInput;
        }

        private void Move(Transform transform)
        {
            // Example: speed 1.5 and multiplier 2 at full input give 3 units per second.
            var multiplier = options.sprintAction.action.ReadValue<float>() > 0f ? options.sprintMultiplier : 1f;
            var zAxisMovement = _moveInput.y * options.movementSpeed * multiplier;
            var xAxisMovement = _moveInput.x * options.movementSpeed * multiplier;
            // With sensitivity 1, full sideways input turns the body at 90 degrees per second once
            // the scaling below is applied.
            var steeringAngle = _moveInput.x * options.lookSensitivity;
            var movement = new Vector3(xAxisMovement, 0, zAxisMovement);

            // The direction uses the facing from before this frame's turn, which is applied on the
            // next line.
            movement = transform.rotation * movement;
            transform.Rotate(0, steeringAngle * 90f * Time.deltaTime, 0);

            _currentMovement.x = movement.x;
            _currentMovement.z = movement.z;

            _characterController.Move(_currentMovement * Time.deltaTime);
        }

        private void UpdateMoveInput(InputAction.CallbackContext context)
        {
            _moveInput = context.ReadValue<Vector2>();
        }

        private void CancelMoveInput(InputAction.CallbackContext context)
        {
            _moveInput = Vector2.zero;
        }
    }
}
