/*
 * Base class for the interchangeable player control schemes. The method names follow Unity's
 * component lifecycle, and the concrete drivers cache in OnAwake what their other methods use, so
 * OnAwake has to run first. Create maps a DesktopPlayerControls value to a concrete driver.
 * HasRequiredDevices reports whether the current keyboard or mouse that the scheme needs is
 * present. Replacing options goes through OverrideInputControlOptions so that subclasses can move
 * their event subscriptions.
 */
using UnityEngine;
using UnityEngine.InputSystem;

namespace Echo.Shared.Player
{
    public abstract class PlayerInputDriver
    {
        protected PlayerInputControlOptions options;

        public abstract void OnAwake(Transform transform, Camera camera);
        public abstract void OnUpdate(Transform transform);
        public abstract void OnLateUpdate(Transform transform);

        protected PlayerInputDriver(PlayerInputControlOptions options)
        {
            this.options = options;
        }

        public virtual void OnEnable()
        {
        }

        public virtual void OnDisable()
        {
        }

        protected virtual void OnInputControlOptionsOverride(PlayerInputControlOptions previousOptions, PlayerInputControlOptions newOptions)
        {
        }

        public virtual void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
        }

        public virtual void Reset()
        {
        }

        public virtual void OnDestroy()
        {
        }

        public void OverrideInputControlOptions(PlayerInputControlOptions overrideOptions)
        {
            // The old options are kept so a subclass can unsubscribe from the old actions after
            // the field already points at the new set.
            var previousOptions = options;

            options = overrideOptions;

            OnInputControlOptionsOverride(previousOptions, options);
        }

        public static PlayerInputDriver Create(DesktopPlayerControls controls, PlayerInputControlOptions options)
        {
            switch (controls)
            {
                case DesktopPlayerControls.KEYBOARD:
                    return new PlayerKeyboardDriver(options);
                case DesktopPlayerControls.KEYBOARD_AND_MOUSE:
                    return new PlayerKeyboardAndMouseDriver(options);
                case DesktopPlayerControls.NONE:
                    return new NoPlayerInputDriver(options);
                case DesktopPlayerControls.KEYBOARD_CAMERA_ZOOM:
                    return new PlayerCameraZoomInputDriver(options);
                case DesktopPlayerControls.MOUSE_CAMERA_DRAG:
                    return new PlayerMouseCameraDragDriver(options);
                case DesktopPlayerControls.MOUSE:
                    return new PlayerMouseDriver(options);
                // Any value without a case gives null, which callers have to handle.
                default:
                    return null;
            }
        }

        public static bool HasRequiredDevices(DesktopPlayerControls controls)
        {
            switch (controls)
            {
                case DesktopPlayerControls.KEYBOARD:
                    return Keyboard.current != null;
                case DesktopPlayerControls.KEYBOARD_AND_MOUSE:
                    return Keyboard.current != null && Mouse.current != null;
                case DesktopPlayerControls.MOUSE:
                    return Mouse.current != null;
                // NONE, and every value without its own case, including the camera zoom and camera
                // drag schemes, reports true without checking any device.
                case DesktopPlayerControls.NONE:
                default:
                    return true;
            }
        }
    }
}
