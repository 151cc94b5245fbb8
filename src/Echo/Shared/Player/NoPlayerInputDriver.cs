/*
 * Input driver that gives the player no control. OnAwake disables the object's CharacterController
 * so nothing drives it, and the player then moves only when SetPositionAndRotation writes the
 * transform directly. OnDestroy turns the controller back on, and the per-frame hooks are empty.
 */
using UnityEngine;

namespace Echo.Shared.Player
{
    public class NoPlayerInputDriver : PlayerInputDriver
    {
        private Transform _transform;
        private CharacterController _characterController;

        public NoPlayerInputDriver(PlayerInputControlOptions options) : base(options)
        {
        }

        public override void OnAwake(Transform transform, Camera camera)
        {
            _transform = transform;
            // GetComponent expects a CharacterController on the player object. OnDestroy and
            // SetPositionAndRotation use the fields set here, so OnAwake must run before them.
            _characterController = transform.gameObject.GetComponent<CharacterController>();
            _characterController.enabled = false;
        }

        public override void OnDestroy()
        {
            base.OnDestroy();
            // Hands the controller back in an enabled state when this driver is discarded.
            _characterController.enabled = true;
        }

        public override void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            base.SetPositionAndRotation(position, rotation);

            _transform.position = position;
            _transform.rotation = rotation;
        }

        public override void OnUpdate(Transform transform)
        {
        }

        public override void OnLateUpdate(Transform transform)
        {
        }
    }
}
