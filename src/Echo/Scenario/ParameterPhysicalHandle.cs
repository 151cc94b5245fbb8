/*
 * Links a handle input provider with two end states to a string-valued parameter in both
 * directions. When the handle reaches its min or max, AtMin or AtMax is set as a user value on the
 * instance. Incoming state changes override the handle's state under the same skip rules as the
 * button. The JSON enum values are all the names of HandleState.
 */
using System;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Echo.Scenario
{
    using InputProviders;
    
    public class ParameterPhysicalHandle : ParameterComponent<PhysicalHandleInstance>, IUserInputParameter
    {
        [Header("Graphic Values")]
        [SerializeField]
        private HandleInputProvider _handle;

        public ParameterInputProvider GetInputProvider() => _handle;

        /// <summary>
        /// Listeners are added here and removed in OnDisable, so a disabled component sends no
        /// values.
        /// </summary>
        private void OnEnable()
        {
            _handle.onMinEvent.AddListener(OnHandleAtMin);
            _handle.onMaxEvent.AddListener(OnHandleAtMax);
        }

        private void OnDisable()
        {
            _handle.onMinEvent.RemoveListener(OnHandleAtMin);
            _handle.onMaxEvent.RemoveListener(OnHandleAtMax);
        }

        public override void OnChangeStateRequest(ParameterStateChange change)
        {
            if (change.IsEmpty)
            {
                return;
            }
            // Initialization and editor changes always apply. Other changes are skipped when they
            // came from this client or under network synchronization.
            if (change.changeType != ChangeType.INITIALIZATION_VALUE && !change.IsEditorChange)
            {
                if (change.IsMine || Synchronization == ParameterComponentSynchronization.NETWORK)
                {
                    return;
                }
            }
            SetHandleStateManually(Instance.currentValue);
        }

        public override void AddFieldsToJson(JObject json)
        {
            base.AddFieldsToJson(json);

            json["generatesUserValues"] = true;
            
            // Every HandleState name is published, but SetHandleStateManually acts only on AtMin
            // and AtMax and ignores any other name.
            foreach (string enumValue in Enum.GetNames(typeof(HandleState)))
            {
                AddEnumValueToJson(json, enumValue);
            }
        }

        private void SetHandleStateManually(string newValue)
        {
            switch (newValue)
            {
                case "AtMin":
                    _handle.OverrideState(HandleState.AtMin);
                    return;
                case "AtMax":
                    _handle.OverrideState(HandleState.AtMax);
                    return;
            }
        }

        private void OnHandleAtMax()
        {
            // The controller's actor number is used only when physical interaction moved the
            // handle; otherwise -2 is passed.
            int callerActorNumber = _handle.IsDrivenByPhysicalInteraction ? Instance.ControllerActorNumber : -2;
            StringValue state = StringValue.User("AtMax", callerActorNumber);
            Instance.SetValue(state, true);
        }

        private void OnHandleAtMin()
        {
            int callerActorNumber = _handle.IsDrivenByPhysicalInteraction ? Instance.ControllerActorNumber : -2;
            StringValue state = StringValue.User("AtMin", callerActorNumber);
            Instance.SetValue(state, true);
        }
        
        /// <summary>
        /// Context menu entries go through the same handlers as the handle events, so the values
        /// are sent as user values.
        /// </summary>
        [ContextMenu(nameof(SetHandleAtMax))]
        private void SetHandleAtMax()
        {
            OnHandleAtMax();
        }
        
        [ContextMenu(nameof(SetHandleAtMin))]
        private void SetHandleAtMin()
        {
            OnHandleAtMin();
        }
    }
}
