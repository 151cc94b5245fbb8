/*
 * Drives an on/off state from two physical buttons, and only one of them can be pushed at a time.
 * While off, the on-button is movable and the off-button is held down kinematically; while on, the
 * roles are reversed. FixedUpdate watches the free button, and once it reaches pressDirection it
 * swaps which button is kinematic, locks the pushed one down and puts the other at nine tenths of
 * pressDirection. OverrideState pushes the free button in code through SetIsOn, and
 * _ignorePositionEvents makes the resulting swap log as forced without raising On or Off events.
 */
using UnityEngine;

namespace Echo.Scenario.InputProviders
{
    public class PhysicsToggleButtons : ToggleButtonInputProvider
    {
        [SerializeField] private GameObject toggleOnButton;
        [SerializeField] private GameObject toggleOffButton;
        /// <summary>
        /// Target local position of a pushed button; both buttons use it as an absolute position,
        /// not as an offset from their rest positions.
        /// </summary>
        [SerializeField] private Vector3 pressDirection;

        /// <summary>
        /// Starts false, which matches the layout Start creates with the off-button held down.
        /// </summary>
        private bool _isToggledOn;
        private Vector3 _idlePositionOn;
        private Vector3 _idlePositionOff;

        private bool _ignorePositionEvents;
        private string _interactableName;

        private void Start()
        {
            _idlePositionOn = toggleOnButton.transform.localPosition;
            _idlePositionOff = toggleOffButton.transform.localPosition;

            // Begins in the off state: the on-button is left to physics, and the off-button is
            // made kinematic and placed at pressDirection.
            toggleOnButton.GetComponent<Rigidbody>().isKinematic = false;
            toggleOffButton.GetComponent<Rigidbody>().isKinematic = true;
            toggleOffButton.transform.localPosition = pressDirection;

            _interactableName = GetComponentInParent<InteractableComponent>().name;
        }

        public override void OverrideState(ToggleState state)
        {
            // Set only when the requested state differs from the current one, because only then
            // will SetIsOn lead to a swap in FixedUpdate that clears the flag again.
            _ignorePositionEvents = (state == ToggleState.On && !_isToggledOn) || (state == ToggleState.Off && _isToggledOn);

            switch (state)
            {
                case ToggleState.Off:
                    SetIsOn(false);
                    break;
                case ToggleState.On:
                    SetIsOn(true);
                    break;
                default:
                    break;
            }
        }

        public void SetIsOn(bool value)
        {
            // Moves the free button to pressDirection; FixedUpdate then sees full travel and
            // performs the swap. Asking for the state already held moves the locked button, which
            // is already there.
            if (value)
                toggleOnButton.transform.localPosition = pressDirection;
            else
                toggleOffButton.transform.localPosition = pressDirection;
        }

        private void FixedUpdate()
        {
            if (!_isToggledOn)
            {
                if (toggleOnButton.transform.localPosition != _idlePositionOn)
                {
                    float travelDistance = Vector3.Distance(toggleOnButton.transform.localPosition, _idlePositionOn);
                    // Full travel is the distance from rest to pressDirection, so the swap happens
                    // only once the button has reached that distance or gone past it.
                    float maxTravel = Vector3.Distance(pressDirection, _idlePositionOn);
                    if (travelDistance >= maxTravel)
                    {
                        _isToggledOn = true;
                        toggleOnButton.transform.localPosition = pressDirection;
                        toggleOnButton.GetComponent<Rigidbody>().isKinematic = true;
                        // For example, with pressDirection (0, -0.1, 0) the off-button is placed
                        // at (0, -0.09, 0) and made movable again.
                        toggleOffButton.transform.localPosition = pressDirection - (pressDirection * .1f);
                        toggleOffButton.GetComponent<Rigidbody>().isKinematic = false;

                        if (_ignorePositionEvents)
                        {
                            LogStateChange(ToggleState.On, isForced: true);
                            _ignorePositionEvents = false;
                            // Returning here skips the off-button check for this step.
                            return;
                        }

                        LogStateChange(ToggleState.On, isForced: false);
                        InvokeOnEvent(ParameterInputSource.PHYSICAL);
                    }
                }
            }

            // This is not an else: after an unforced swap to on, this check runs against the
            // off-button in the same step.
            if (_isToggledOn)
            {
                if (toggleOffButton.transform.localPosition != _idlePositionOff)
                {
                    float travelDistance = Vector3.Distance(toggleOffButton.transform.localPosition, _idlePositionOff);
                    float maxTravel = Vector3.Distance(pressDirection, _idlePositionOff);
                    if (travelDistance >= maxTravel)
                    {
                        _isToggledOn = false;
                        toggleOnButton.GetComponent<Rigidbody>().isKinematic = false;
                        toggleOnButton.transform.localPosition = pressDirection - (pressDirection * .1f);
                        toggleOffButton.GetComponent<Rigidbody>().isKinematic = true;
                        toggleOffButton.transform.localPosition = pressDirection;

                        if (_ignorePositionEvents)
                        {
                            LogStateChange(ToggleState.Off, isForced: true);
                            _ignorePositionEvents = false;
                            return;
                        }

                        LogStateChange(ToggleState.Off, isForced: false);
                        InvokeOffEvent(ParameterInputSource.PHYSICAL);
                    }
                }
            }
        }

        private void LateUpdate()
        {
            Vector3 onValue = toggleOnButton.transform.localPosition;
            Vector3 offValue = toggleOffButton.transform.localPosition;
                
            // Each axis is kept between pressDirection and that button's own rest value.
            toggleOnButton.transform.localPosition = Clamp(onValue, pressDirection, _idlePositionOn);
            toggleOffButton.transform.localPosition = Clamp(offValue, pressDirection, _idlePositionOff);
        }

        public Vector3 Clamp(Vector3 value, Vector3 Min, Vector3 Max)
        {
            value.x = Mathf.Clamp(value.x, Min.x, Max.x);
            value.y = Mathf.Clamp(value.y, Min.y, Max.y);
            value.z = Mathf.Clamp(value.z, Min.z, Max.z);
            return value;
        }
        private void LogStateChange(ToggleState state, bool isForced)
            => Debug.Log($"[{_interactableName}]{(isForced ? " Forced by parameter to " : " Set by user to ")}{state}");
    }
}
