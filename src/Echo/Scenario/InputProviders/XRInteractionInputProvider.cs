using System;
using UnityEngine;
using UnityEngine.Events;

namespace Echo.Scenario.InputProviders
{
    /// <summary>
    /// Defines an input provider that uses XR interaction, e.g. grabbing a handle, pressing a button or pulling a trigger.
    /// </summary>
    public abstract class XRInteractionInputProvider : OverridableInputProvider<XRInteractionState>
    {
        /// <summary>
        /// Raised after CurrentState is set and before the matching UnityEvent.
        /// </summary>
        public event Action<XRInteractionState> InteractionStateChanged;
        
        [Header("Base Settings")]
        [SerializeField]
        [Tooltip("If set, will override the default value of the parameter using this input provider.")]
        private bool _overridesDefaultValue;
        
        [SerializeField]
        private bool _useStateIds;
        
        [SerializeField]
        [Tooltip(
            "The state ids to use for the interaction states. Should always be 3 states in accordance to Ended, Started, and Performed states.")]
        private string[] _stateIds;

        [Header("Events")]
        [SerializeField]
        private UnityEvent _interactionEnded;
        
        [SerializeField]
        private UnityEvent _interactionStarted;
        
        [SerializeField]
        private UnityEvent _interactionPerformed;
        
        /// <summary>
        /// If set to true, this input provider uses state ids to determine the "values" of the states.
        /// This means that, in such a setup, a valid state change may only occur if the input provider has specified
        /// existing state ids for the next valid state.
        ///
        /// If more sophisticated logic is required, the input provider can be subclassed and the logic can be
        /// implemented in the derived class.
        /// </summary>
        public bool UsesStateIds => _useStateIds;
        
        public bool OverridesDefaultValue => _overridesDefaultValue;
        public XRInteractionState CurrentState { get; private set; }

        /// <summary>
        /// Returns the state ids to use for the interaction states.
        /// If all state ids are defined, and state ids are to be used, this method will return the assigned array.
        /// Otherwise, null is returned.
        /// </summary>
        public string[] StateIds
        {
            get
            {
                // Fewer than three ids yields null; otherwise the array is returned as assigned,
                // including entries past the third.
                if (_stateIds == null || _stateIds.Length < 3)
                {
                    return null;
                }

                return _stateIds;
            }
        }

        #region PUBLIC METHODS

        public void AddInteractionStartedListener(UnityAction action) => _interactionStarted.AddListener(action);

        public void RemoveInteractionStartedListener(UnityAction action) => _interactionStarted.RemoveListener(action);

        public void AddInteractionPerformedListener(UnityAction action) => _interactionPerformed.AddListener(action);

        public void RemoveInteractionPerformedListener(UnityAction action) => _interactionPerformed.RemoveListener(action);

        public void AddInteractionEndedListener(UnityAction action) => _interactionEnded.AddListener(action);

        public void RemoveInteractionEndedListener(UnityAction action) => _interactionEnded.RemoveListener(action);

        public void OnInteractionStarted(ParameterInputSource inputSource = ParameterInputSource.PHYSICAL)
        {
            // The source is set before the state change so InteractionStateChanged listeners read
            // the current source. Calls without an argument count as physical.
            IsDrivenByPhysicalInteraction = inputSource == ParameterInputSource.PHYSICAL;

            OnInteractionStateChanged(XRInteractionState.Started);

            _interactionStarted?.Invoke();
        }
        
        public void OnInteractionPerformed(ParameterInputSource inputSource = ParameterInputSource.PHYSICAL)
        {
            IsDrivenByPhysicalInteraction = inputSource == ParameterInputSource.PHYSICAL;

            OnInteractionStateChanged(XRInteractionState.Performed);

            _interactionPerformed?.Invoke();
        }
        
        public void OnInteractionEnded(ParameterInputSource inputSource = ParameterInputSource.PHYSICAL)
        {
            IsDrivenByPhysicalInteraction = inputSource == ParameterInputSource.PHYSICAL;
            
            OnInteractionStateChanged(XRInteractionState.Ended);

            _interactionEnded?.Invoke();
        }
        
        /// <summary>
        /// Reports the current state by default; subclasses may supply a different starting value
        /// for overrides.
        /// </summary>
        public virtual XRInteractionState GetDefaultValueForOverride()
        {
            return CurrentState;
        }
        
        #endregion
        
        #region PRIVATE METHODS
        
        /// <summary>
        /// CurrentState is assigned before the event so handlers reading it, such as the
        /// composite's, see the new state.
        /// </summary>
        private void OnInteractionStateChanged(XRInteractionState newState)
        {
            CurrentState = newState;
            
            InteractionStateChanged?.Invoke(newState);
        }
        
        #endregion
    }
}
