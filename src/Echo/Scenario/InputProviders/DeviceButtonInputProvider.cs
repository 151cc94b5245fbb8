/*
 * Drives the button provider from an Input System action, always tagged as physical input. The
 * started phase maps to press, performed to held and canceled to release. The handlers ignore the
 * callback context.
 */
using UnityEngine;
using UnityEngine.InputSystem;

namespace Echo.Scenario.InputProviders
{
    public class DeviceButtonInputProvider : ButtonInputProvider
    {
        /// <summary>
        /// The action is owned by this component: enabled and disabled with it.
        /// </summary>
        [SerializeField]
        protected InputAction _inputAction;



        private void OnEnable()
        {
            _inputAction.started    +=    OnButtonPressed;
            _inputAction.performed  +=     OnButtonHeld;
            _inputAction.canceled   +=     OnButtonReleased;

            // Enabled after the handlers are attached, so the first phases of a press are not
            // missed.
            _inputAction.Enable();
        }
        private void OnDisable()
        {
            _inputAction.started    -=    OnButtonPressed;
            _inputAction.performed  -=     OnButtonHeld;
            _inputAction.canceled   -=     OnButtonReleased;

            // Handlers are detached before disabling.
            _inputAction.Disable();
        }



        /// <summary>
        /// These are virtual, so a subclass can reroute a phase without touching the subscriptions.
        /// </summary>
        protected virtual void OnButtonPressed(InputAction.CallbackContext context)
        {
            InvokePressEvent(ParameterInputSource.PHYSICAL);
        }
        protected virtual void OnButtonHeld(InputAction.CallbackContext context)
        {
            InvokeHeldEvent(ParameterInputSource.PHYSICAL);
        }
        protected virtual void OnButtonReleased(InputAction.CallbackContext context)
        {
            InvokeReleaseEvent(ParameterInputSource.PHYSICAL);
        }

    }

} 
