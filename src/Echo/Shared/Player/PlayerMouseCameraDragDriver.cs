/*
 * Lets the user look around by holding the left mouse button and dragging, which rotates only the
 * camera locally within 45 degrees of pitch and 90 degrees of yaw from its starting orientation.
 * The player body is never moved by input, only by SetPositionAndRotation. The mouse is read
 * straight from the device rather than through input actions, and the cursor is hidden while the
 * button is held. Angles are kept in 0 to 360 form so that limits crossing zero are handled by a
 * clamp that wraps around.
 */
using UnityEngine;
using UnityEngine.InputSystem;

namespace Echo.Shared.Player
{
    public class PlayerMouseCameraDragDriver : PlayerInputDriver
    {
        private const float MINIMUM_VERTICAL_ROTATION = -45f;
        private const float MAXIMUM_VERTICAL_ROTATION = 45f;
        private const float MINIMUM_HORIZONTAL_ROTATION = -90f;
        private const float MAXIMUM_HORIZONTAL_ROTATION = 90f;
        /// <summary>
        /// Degrees per unit of mouse delta. For example, a delta of 100 turns the camera 25
        /// degrees.
        /// </summary>
        private const float LOOK_SENSITIVITY = .25f;

        private Camera _camera;
        private Mouse _mouse;
        private CharacterController _characterController;
        private Quaternion initialRotation;
        /// <summary>
        /// Accumulated pitch and yaw, kept in fields and only ever written to the camera, never
        /// read back from it.
        /// </summary>
        private float currentRotationX;
        private float currentRotationY;

        public PlayerMouseCameraDragDriver(PlayerInputControlOptions options) : base(options)
        {
        }

        public override void OnAwake(Transform transform, Camera camera)
        {
            _camera = camera;
            // Captured once, so if no mouse exists at awake, OnUpdate does nothing for the life of
            // the driver.
            _mouse = Mouse.current;
            _characterController = transform.gameObject.GetComponent<CharacterController>();
            // Starting local orientation; all limits are offsets from its Euler angles.
            initialRotation = camera.transform.localRotation;

            Vector3 euler = initialRotation.eulerAngles;
            currentRotationX = euler.x;
            currentRotationY = euler.y;
        }

        public override void OnEnable()
        {
            base.OnEnable();

            if (options.moveAction.action == null) return;

            options.lookAction.action.Enable();
        }

        public override void OnDisable()
        {
            base.OnDisable();

            if (options.moveAction.action == null) return;

            options.moveAction.action.Disable();
        }

        public override void OnUpdate(Transform transform)
        {
            if (_mouse == null) return;

            if (_mouse.leftButton.wasPressedThisFrame)
            {
                Cursor.visible = false;
            }
            else if (_mouse.leftButton.wasReleasedThisFrame)
            {
                Cursor.visible = true;
            }

            // Rotation happens only while the button is held; the cursor toggling above still runs
            // every frame.
            if (!_mouse.leftButton.isPressed) return;

            Vector2 mouseDelta = new Vector2(_mouse.delta.x.value, _mouse.delta.y.value);
          
            float rotationX = currentRotationX - mouseDelta.y * LOOK_SENSITIVITY;
            float rotationY = currentRotationY + mouseDelta.x * LOOK_SENSITIVITY;

            // Example: a starting pitch of 10 gives limits of -35 and 55, which normalize to 325
            // and 55, a range that crosses zero.
            float minRotationX = initialRotation.eulerAngles.x + MINIMUM_VERTICAL_ROTATION;
            float maxRotationX = initialRotation.eulerAngles.x + MAXIMUM_VERTICAL_ROTATION;
            float minRotationY = initialRotation.eulerAngles.y + MINIMUM_HORIZONTAL_ROTATION;
            float maxRotationY = initialRotation.eulerAngles.y + MAXIMUM_HORIZONTAL_ROTATION;

            rotationX = ClampAngle(rotationX, minRotationX, maxRotationX);
            rotationY = ClampAngle(rotationY, minRotationY, maxRotationY);

            currentRotationX = rotationX;
            currentRotationY = rotationY;

            _camera.transform.localRotation = Quaternion.Euler(currentRotationX, currentRotationY, 0f);
        }

        public override void OnLateUpdate(Transform transform)
        {
        }

        public override void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            base.SetPositionAndRotation(position, rotation);

            // Same move as the other drivers: the controller is disabled around the write so it
            // cannot override the new transform, then turned back on.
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

        /// <summary>
        /// After normalizing, min below max is an ordinary range. Otherwise the allowed range
        /// crosses zero, so angles above min or below max are inside it, and an angle outside snaps
        /// to whichever limit is nearer by the shortest turn. Example: with limits 325 and 55, an
        /// angle of 200 is 125 from 325 and 145 from 55, so it snaps to 325.
        /// </summary>
        private float ClampAngle(float angle, float min, float max)
        {
            angle = NormalizeAngle(angle);
            min = NormalizeAngle(min);
            max = NormalizeAngle(max);

            if (min < max)
            {
                return Mathf.Clamp(angle, min, max);
            }
            else
            {
                if (angle > min || angle < max)
                {
                    return angle;
                }
                else
                {
                    float distanceToMin = Mathf.DeltaAngle(angle, min);
                    float distanceToMax = Mathf.DeltaAngle(angle, max);
                    return (Mathf.Abs(distanceToMin) < Mathf.Abs(distanceToMax)) ? min : max;
                }
            }
        }

        private float NormalizeAngle(float angle)
        {
            // C#'s % keeps the sign of the left operand, so -30 stays -30 here and the next step
            // turns it into 330.
            angle %= 360f;

            if (angle < 0f)
                angle += 360f;

            return angle;
        }
    }
}
