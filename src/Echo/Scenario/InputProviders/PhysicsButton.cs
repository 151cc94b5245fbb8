/*
 * Turns a physically pushed button into Pressed, Held and Released events by measuring, each
 * physics step, how far the button has moved from its rest position along pressDirection.
 * FixedUpdate picks the state using a hysteresis band and a debounce timer. LateUpdate keeps the
 * button between rest and full depth. OverrideState moves the button itself and sets
 * _ignorePositionEvents, so the next transition it causes is only logged as forced and raises no
 * press or release event.
 */
using UnityEngine;

namespace Echo.Scenario.InputProviders
{
    public class PhysicsButton : ButtonInputProvider
    {
        [Header("Settings")]
        [SerializeField] private Vector3 pressDirection = new Vector3(0f, -0.1f, 0f);
        [SerializeField] private AudioSource buttonClickSource;
        [SerializeField] private AudioClip buttonClickPressed;
        [SerializeField] private AudioClip buttonClickReleased;

        /// <summary>
        /// With a full travel of 0.1, a press needs at least 0.098 of travel and a release needs
        /// less than 0.09. Between those values the state is kept, so small jitter near the bottom
        /// cannot flip it.
        /// </summary>
        private const float PRESS_THRESHOLD = .98f;
        private const float RELEASE_THRESHOLD = .9f;
        /// <summary>
        /// Time.time of the last accepted press or release; both debounce checks share it.
        /// </summary>
        private float lastPressTime = 0;
        private const float DEBOUNCE_TIME = 0.2f;

        private Vector3 _idlePosition;
        private string _interactableName;

        /// <summary>
        /// OverrideState sets this flag, and the first transition FixedUpdate sees afterwards
        /// clears it; that transition is logged as forced and does not raise an event.
        /// </summary>
        private bool _ignorePositionEvents;
        private bool _isPressed;
        private bool _wasFullyPressed;
        /// <summary>
        /// Records that a press event went out, so the matching release is reported even when it
        /// falls inside the debounce window.
        /// </summary>
        private bool _pressEventRaised;

        private void Start()
        {
            // The rest position is read once here, so the button must be at rest in its parent
            // when the component starts.
            _idlePosition = transform.localPosition;
            // Needs an InteractableComponent on this object or a parent; its name prefixes every
            // log line.
            _interactableName = GetComponentInParent<InteractableComponent>().name;
        }

        private void FixedUpdate()
        {
            float travelDistance = Vector3.Distance(transform.localPosition, _idlePosition);
            float maxTravel = pressDirection.magnitude; ;

            bool shouldTriggerPress = travelDistance >= maxTravel * PRESS_THRESHOLD;
            bool shouldTriggerRelease = travelDistance < maxTravel * RELEASE_THRESHOLD;

            if (shouldTriggerPress)
            {
                // Done on every step at depth, so physics cannot leave the button hovering just
                // below the press threshold.
                transform.localPosition = _idlePosition + pressDirection; // Lock at max depth

                if (!_wasFullyPressed)
                {
                    _wasFullyPressed = true;
                    // This is set before the debounce check, so the Held block below still runs
                    // after a press that was not reported.
                    _isPressed = true;

                    if (_ignorePositionEvents)
                    {
                        LogStateChange(ButtonState.Pressed, isForced: true);
                        _ignorePositionEvents = false;
                    }
                    else
                    {
                        // For example, a press 0.15 s after the last accepted press or release is
                        // not reported.
                        if (Time.time - lastPressTime > DEBOUNCE_TIME)
                        {
                            lastPressTime = Time.time;
                            LogStateChange(ButtonState.Pressed, isForced: false);
                            InvokePressEvent(ParameterInputSource.PHYSICAL);
                            _pressEventRaised = true;

                            if (buttonClickSource && buttonClickPressed)
                            {
                                buttonClickSource.clip = buttonClickPressed;
                                buttonClickSource.Play();
                            }
                        }
                    }
                }

                // Runs in the same step as the press and then on every step while the button stays
                // at depth.
                if (_isPressed)
                {
                    if (_ignorePositionEvents)
                    {
                        LogStateChange(ButtonState.Held, isForced: true);
                        _ignorePositionEvents = false;
                        return;
                    }

                    LogStateChange(ButtonState.Held, isForced: false);
                    InvokeHeldEvent(ParameterInputSource.PHYSICAL);
                }
            }
            else if (shouldTriggerRelease && _wasFullyPressed)
            {
                _wasFullyPressed = false;
                _isPressed = false;

                if (_ignorePositionEvents)
                {
                    LogStateChange(ButtonState.Released, isForced: true);
                    _ignorePositionEvents = false;
                    return;
                }

                // Without a reported press, a release is still reported once 0.2 s have passed
                // since the last accepted event.
                if (_pressEventRaised || Time.time - lastPressTime > DEBOUNCE_TIME)
                {
                    _pressEventRaised = false;
                    lastPressTime = Time.time;
                    LogStateChange(ButtonState.Released, isForced: false);
                    InvokeReleaseEvent(ParameterInputSource.PHYSICAL);

                    if (buttonClickSource && buttonClickReleased)
                    {
                        buttonClickSource.clip = buttonClickReleased;
                        buttonClickSource.Play();
                    }
                }
            }
        }

        private void LateUpdate()
        {
            Vector3 value = transform.localPosition;

            // Each frame after physics, keeps the button from rising above rest or sinking past
            // full depth.
            Vector3 endPosition = _idlePosition + pressDirection;
            Vector3 startPosition = _idlePosition;

            transform.localPosition = Clamp(value, endPosition, startPosition);
        }

        public override void OverrideState(ButtonState state)
        {
            base.OverrideState(state);
            // Every override marks the next position-driven transition as forced.
            _ignorePositionEvents = true;

            switch (state)
            {
                case ButtonState.Pressed:
                case ButtonState.Held:
                    transform.localPosition = _idlePosition + pressDirection;
                    break;
                // Use ButtonState.Neutral to release button
                case ButtonState.Neutral:
                    transform.localPosition = _idlePosition;
                    // Moving to rest from an unpressed state causes no transition, so the flag is
                    // cleared here. If it stayed set, the next real press would count as forced
                    // and raise no event.
                    if (!_wasFullyPressed) _ignorePositionEvents = false;
                    break;
                default:
                    if (!_wasFullyPressed) _ignorePositionEvents = false;
                    break;
            }
        }

        /// <summary>
        /// Orders each bound pair per axis, so a negative press direction works: with rest y 0 and
        /// end y -0.1, the y range is -0.1 to 0.
        /// </summary>
        private Vector3 Clamp(Vector3 value, Vector3 min, Vector3 max)
        {
            value.x = Mathf.Clamp(value.x, Mathf.Min(min.x, max.x), Mathf.Max(min.x, max.x));
            value.y = Mathf.Clamp(value.y, Mathf.Min(min.y, max.y), Mathf.Max(min.y, max.y));
            value.z = Mathf.Clamp(value.z, Mathf.Min(min.z, max.z), Mathf.Max(min.z, max.z));
            return value;
        }

        private void LogStateChange(ButtonState state, bool isForced)
        {
            string debugMessage = $"[{_interactableName}] {(isForced ? "Forced by parameter to " : "Set by user to ")} {state}";

            Debug.Log(debugMessage);
        }
    }
}
