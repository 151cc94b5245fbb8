/*
 * Base for two-state inputs. Subclasses call InvokeOnEvent or InvokeOffEvent when their state
 * changes, and other code subscribes through the add and remove methods or forces a state with
 * OverrideState.
 */
using UnityEngine;

namespace Echo.Scenario.InputProviders
{
    public abstract class ToggleButtonInputProvider : ParameterInputProvider
    {
        /// <summary>
        /// Returned as InputObjects, the objects that make up this toggle.
        /// </summary>
        [SerializeField] private GameObject[] _toggleButtonObjects;

        [Header("Events")]
        [SerializeField] private UnityEngine.Events.UnityEvent onOnEvent;
        [SerializeField] private UnityEngine.Events.UnityEvent onOffEvent;

        public override GameObject[] InputObjects => _toggleButtonObjects;

        public abstract void OverrideState(ToggleState state);

        public void AddOnEventListener(UnityEngine.Events.UnityAction action) => onOnEvent.AddListener(action);
        public void AddOffEventListener(UnityEngine.Events.UnityAction action) => onOffEvent.AddListener(action);

        public void RemoveOnEventListener(UnityEngine.Events.UnityAction action) => onOnEvent.RemoveListener(action);
        public void RemoveOffEventListener(UnityEngine.Events.UnityAction action) => onOffEvent.RemoveListener(action);

        public void InvokeOnEvent(ParameterInputSource inputSource = ParameterInputSource.PHYSICAL)
        {
            // Recorded before the event fires, so listeners running inside Invoke can tell
            // physical input from other sources; the default is PHYSICAL.
            IsDrivenByPhysicalInteraction = inputSource == ParameterInputSource.PHYSICAL;
            onOnEvent.Invoke();
        }

        public void InvokeOffEvent(ParameterInputSource inputSource = ParameterInputSource.PHYSICAL)
        {
            IsDrivenByPhysicalInteraction = inputSource == ParameterInputSource.PHYSICAL;
            onOffEvent.Invoke();
        }
    }
}
