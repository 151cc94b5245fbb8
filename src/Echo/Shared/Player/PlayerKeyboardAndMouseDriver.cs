/*
 * First-person driver: the keyboard moves the CharacterController relative to the body's facing,
 * the mouse turns the body left and right and tilts the camera up and down, and an offset axis
 * raises or lowers the controller's height. Input callbacks cache the latest move, look and offset
 * values, and OnUpdate uses them in order: Move (which also runs Jump and gravity), then Look,
 * then Offset. Vertical speed carries over in _currentMovement between frames, while horizontal
 * speed is rewritten every frame. Reset restores the starting height and a level camera.
 */
using UnityEngine;
using UnityEngine.InputSystem;

namespace Echo.Shared.Player
{
    public class PlayerKeyboardAndMouseDriver : PlayerInputDriver
    {
        private CharacterController _characterController;
        private float _initialHeight;
        private Transform _cameraTransform;
        /// <summary>
        /// Camera pitch in degrees, added up across frames and clamped to plus or minus
        /// lookVerticalLimit.
        /// </summary>
        private float _verticalRotation;
        /// <summary>
        /// The y component is vertical speed kept between frames. The x and z components are
        /// overwritten on every Move.
        /// </summary>
        private Vector3 _currentMovement = Vector3.zero;
        private Vector2 _moveInput;
        private Vector2 _lookInput;
        private float _offsetInput;
        /// <summary>
        /// Largest amount, in units, the controller height may move from its starting value in
        /// either direction.
        /// </summary>
        private const float MAX_VERTICAL_OFFSET = 1.75f;

        public PlayerKeyboardAndMouseDriver(PlayerInputControlOptions options) : base(options)
        {
        }

        public override void OnAwake(Transform transform, Camera camera)
        {
            _cameraTransform = camera.transform;
            _characterController = transform.gameObject.GetComponent<CharacterController>();
            // Starting height, used as the centre of the offset clamp and as the value Reset
            // restores.
            _initialHeight = _characterController.height;

            options.moveAction.action.performed += UpdateMoveInput;
            options.moveAction.action.canceled += CancelMoveInput;

            options.lookAction.action.performed += UpdateLookInput;
            options.lookAction.action.canceled += CancelLookInput;
            options.offsetAction.action.performed += UpdateOffsetInput;
            // Cancel also goes to UpdateOffsetInput, which reads the value at cancellation instead
            // of forcing zero.
            options.offsetAction.action.canceled += UpdateOffsetInput;

            // The camera starts level, in line with _verticalRotation starting at 0.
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

        protected override void OnInputControlOptionsOverride(PlayerInputControlOptions previousOptions, PlayerInputControlOptions newOptions)
        {
            previousOptions.moveAction.action.performed -= UpdateMoveInput;
            previousOptions.moveAction.action.canceled -= CancelMoveInput;

            previousOptions.lookAction.action.performed -= UpdateLookInput;
            previousOptions.lookAction.action.canceled -= CancelLookInput;
            previousOptions.offsetAction.action.performed -= UpdateOffsetInput;
            previousOptions.offsetAction.action.canceled -= UpdateOffsetInput;

            newOptions.moveAction.action.performed += UpdateMoveInput;
            newOptions.moveAction.action.canceled += CancelMoveInput;

            newOptions.lookAction.action.performed += UpdateLookInput;
            newOptions.lookAction.action.canceled += CancelLookInput;
            newOptions.offsetAction.action.performed += UpdateOffsetInput;
            newOptions.offsetAction.action.canceled += UpdateOffsetInput;
        }

        public override void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            base.SetPositionAndRotation(position, rotation);

            // An enabled CharacterController can override a direct transform write, so it is
            // switched off around the move and on again. A controller that was already disabled
            // stays disabled.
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
            Look(transform);
            Offset();
        }

        public override void OnLateUpdate(Transform transform)
        {
        }

        public override void OnDestroy()
        {
            base.OnDestroy();

            options.moveAction.action.performed -= UpdateMoveInput;
            options.moveAction.action.canceled -= CancelMoveInput;

            options.lookAction.action.performed -= UpdateLookInput;
            options.lookAction.action.canceled -= CancelLookInput;
        }

        public override void Reset()
        {
            base.Reset();

            _characterController.height = _initialHeight;
            _verticalRotation = 0f;
            _cameraTransform.localRotation = Quaternion.identity;
        }

        private void Move(Transform transform)
        {
            if (!_characterController.enabled) return;

            // Any positive sprint value applies the multiplier. Example: speed 1.5 and multiplier
            // 2 at full forward input give 3 units per second.
            var multiplier = options.sprintAction.action.ReadValue<float>() > 0f ? options.sprintMultiplier : 1f;
            var zAxisMovement = _moveInput.y * options.movementSpeed * multiplier;
            var xAxisMovement = _moveInput.x * options.movementSpeed * multiplier;
            var movement = new Vector3(xAxisMovement, 0, zAxisMovement);

            // Turns the input from local axes into world space, so forward follows the body's
            // horizontal facing.
            movement = transform.rotation * movement;

            // Jump runs before the Move call below so this frame's vertical speed is part of the
            // movement.
            Jump();

            _currentMovement.x = movement.x;
            _currentMovement.z = movement.z;

            // _currentMovement holds speeds in units per second; multiplying by deltaTime turns
            // them into this frame's distance.
            _characterController.Move(_currentMovement * Time.deltaTime);
        }

        private void Jump()
        {
            // While the offset input is non-zero, vertical speed is left at its last value and
            // neither gravity nor jumping changes it.
            if (!_characterController.enabled || _offsetInput != 0f) return;

            if (_characterController.isGrounded)
            {
                // A small steady downward speed while grounded keeps the controller against the
                // floor instead of letting fall speed build up.
                _currentMovement.y = -0.5f;

                if (options.jumpAction.action.triggered) _currentMovement.y = options.jumpPower;
            }
            else
            {
                // Fall speed builds up over time. For example, 9.81 at 60 frames per second
                // removes about 0.16 per frame.
                _currentMovement.y -= options.gravity * Time.deltaTime;
            }
        }

        private void Look(Transform transform)
        {
            var horizontalRotation = _lookInput.x * options.lookSensitivity;

            transform.Rotate(0, horizontalRotation, 0);

            // Subtracting makes upward mouse input give a negative pitch, which tilts the camera
            // up in Unity's rotation convention. Example: with a limit of 60, pitch stays between
            // -60 and 60.
            _verticalRotation -= _lookInput.y * options.lookSensitivity;
            _verticalRotation = Mathf.Clamp(_verticalRotation, -options.lookVerticalLimit, options.lookVerticalLimit);
            _cameraTransform.localRotation = Quaternion.Euler(_verticalRotation, 0, 0);
        }

        private void Offset()
        {
            if (!_characterController.enabled) return;

            // Example: offset input 1, speed 1.5 and a 1/60 second frame add 0.025. With a
            // starting height of 2, the height stays between 0.25 and 3.75.
            var verticalMovement = _offsetInput * options.movementSpeed * Time.deltaTime;
            var characterHeight = _characterController.height;
            characterHeight = Mathf.Clamp(characterHeight + verticalMovement, _initialHeight - MAX_VERTICAL_OFFSET, _initialHeight + MAX_VERTICAL_OFFSET);

            _characterController.height = characterHeight;
        }

        private void UpdateOffsetInput(InputAction.CallbackContext context)
        {
            _offsetInput = context.ReadValue<float>();
        }

        private void UpdateMoveInput(InputAction.CallbackContext context)
        {
            _moveInput = context.ReadValue<Vector2>();
        }

        private void CancelMoveInput(InputAction.CallbackContext context)
        {
            _moveInput = Vector2.zero;
        }

        private void UpdateLookInput(InputAction.CallbackContext context)
        {
            _lookInput = context.ReadValue<Vector2>();
        }

        private void CancelLookInput(InputAction.CallbackContext context)
        {
            _lookInput = Vector2.zero;
        }
    }
}
