/*
 * Input driver that zooms the camera by changing its field of view with the horizontal component
 * of the move action. OnAwake records the starting field of view and subscribes handlers that
 * cache the latest input, or zero it on cancel. OnUpdate then applies the cached value every
 * frame, clamped to within 10 degrees of that starting value, and Reset restores it. Enabling,
 * disabling and subscribing are skipped when the options hold no move action.
 */
using UnityEngine;
using UnityEngine.InputSystem;

namespace Echo.Shared.Player
{
    public class PlayerCameraZoomInputDriver : PlayerInputDriver
    {
        private Transform _transform;
        private Camera _camera;
        private Vector2 _zoomInput;
        private float _fieldOfViewOnAwake;
        /// <summary>
        /// Largest distance in degrees the field of view may move from its value at awake, in
        /// either direction.
        /// </summary>
        private const float MAX_FOV_INCREASE = 10f;

        public PlayerCameraZoomInputDriver(PlayerInputControlOptions options) : base(options)
        {
        }

        public override void OnAwake(Transform transform, Camera camera)
        {
            _transform = transform;
            _camera = camera;

            // Recorded before any zoom has happened, so it is the centre of the clamp range and
            // the value Reset returns to.
            _fieldOfViewOnAwake = _camera.fieldOfView;

            if (options.moveAction.action == null) return;

            options.moveAction.action.performed += UpdateZoomInput;
            options.moveAction.action.canceled += CancelZoomInput;
        }

        public override void OnEnable()
        {
            base.OnEnable();

            if (options.moveAction.action == null) return;

            options.moveAction.action.Enable();
        }

        public override void OnDisable()
        {
            base.OnDisable();

            if (options.moveAction.action == null) return;

            options.moveAction.action.Disable();
        }

        protected override void OnInputControlOptionsOverride(PlayerInputControlOptions previousOptions, PlayerInputControlOptions newOptions)
        {
            // Moves the handlers from the old action to the new one, so only the new options feed
            // _zoomInput.
            previousOptions.moveAction.action.performed -= UpdateZoomInput;
            previousOptions.moveAction.action.canceled -= CancelZoomInput;

            newOptions.moveAction.action.performed += UpdateZoomInput;
            newOptions.moveAction.action.canceled += CancelZoomInput;
        }

        public override void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            base.SetPositionAndRotation(position, rotation);

            _transform.position = position;
            _transform.rotation = rotation;
        }

        public override void Reset()
        {
            base.Reset();

            _camera.fieldOfView = _fieldOfViewOnAwake;
        }

        public override void OnUpdate(Transform transform)
        {
            var zoomAmount = _zoomInput.x;
            // Positive x narrows the view. Example: a start of 60, x of 1 and sensitivity of 1
            // give 59 after one frame, down to a floor of 50. The change is applied once per frame
            // with no delta-time scaling.
            var currentFov = _camera.fieldOfView + -zoomAmount * options.lookSensitivity;
            var minFov = _fieldOfViewOnAwake - MAX_FOV_INCREASE;
            var maxFov = _fieldOfViewOnAwake + MAX_FOV_INCREASE;

            _camera.fieldOfView = Mathf.Clamp(currentFov, minFov, maxFov);
        }

        public override void OnLateUpdate(Transform transform)
        {
        }

        private void UpdateZoomInput(InputAction.CallbackContext callbackContext)
        {
            _zoomInput = callbackContext.ReadValue<Vector2>();
        }

        private void CancelZoomInput(InputAction.CallbackContext callbackContext)
        {
            _zoomInput = Vector2.zero;
        }
    }
}
