/*
 * Links a physical button input provider to a string-valued parameter in both directions. Presses,
 * holds and releases on the button become user values on the instance. Incoming state changes
 * force the button into the matching state. Changes made by this client and changes under network
 * synchronization are skipped, unless they are initialization or editor changes. Listeners are
 * tied to enable and disable, and context-menu entries send each of the three button events by
 * hand.
 */
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Echo.Scenario
{
    using InputProviders;
    
    public class ParameterPhysicalButton : ParameterComponent<PhysicalButtonInstance>, IUserInputParameter
    {
        [Header("Graphic Values")]
        [SerializeField]
        private ButtonInputProvider _button;

        public ParameterInputProvider GetInputProvider() => _button;

        /// <summary>
        /// Listeners are added here and removed in OnDisable, so a disabled component sends no
        /// values.
        /// </summary>
        private void OnEnable()
        {
            _button.AddHoldListener(OnButtonHeld);
            _button.AddPressListener(OnButtonPressed);
            _button.AddReleaseListener(OnButtonReleased);
        }

        private void OnDisable()
        {
            _button.RemoveHoldListener(OnButtonHeld);
            _button.RemovePressListener(OnButtonPressed);
            _button.RemoveReleaseListener(OnButtonReleased);
        }

        public override void OnChangeStateRequest(ParameterStateChange change)
        {
            if (change.IsEmpty)
            {
                return;
            }
            // Initialization and editor changes always reach the button. Other changes are skipped
            // when they came from this client or when the component is network-synchronized.
            if (change.changeType != ChangeType.INITIALIZATION_VALUE && !change.IsEditorChange)
            {
                if (change.IsMine || Synchronization == ParameterComponentSynchronization.NETWORK)
                {
                    return;
                }
            }
            SetButtonStateManually(Instance.currentValue);
        }

        public override void AddFieldsToJson(JObject json)
        {
            base.AddFieldsToJson(json);
            
            // Marks this parameter as one whose values come from user input.
            json["generatesUserValues"] = true;

            // Only Released and Pressed are published as enum values; SetButtonStateManually also
            // accepts Held.
            string[] enumValues = { "Released", "Pressed" };
            foreach (string enumValue in enumValues)
            {
                AddEnumValueToJson(json, enumValue);
            }
        }

        public override void OnReInitialize()
        {
            base.OnReInitialize();
            _button.OnReInitialize();
        }

        private void SetButtonStateManually(string newValue)
        {
            // Any string other than the three known states leaves the button unchanged.
            switch (newValue)
            {
                case "Released":
                    _button.OverrideState(ButtonState.Released);
                    break;
                case "Pressed":
                    _button.OverrideState(ButtonState.Pressed);
                    break;
                case "Held":
                    _button.OverrideState(ButtonState.Held);
                    break;
            }
        }

        private void OnButtonReleased()
        {
            // The controller's actor number is used only when physical interaction drove the
            // button; otherwise -2 is passed.
            int callerActorNumber = _button.IsDrivenByPhysicalInteraction ? Instance.ControllerActorNumber : -2;
            StringValue state = StringValue.User("Released", callerActorNumber);
            Instance.SetValue(state, true);
        }

        private void OnButtonPressed()
        {
            int callerActorNumber = _button.IsDrivenByPhysicalInteraction ? Instance.ControllerActorNumber : -2;
            StringValue state = StringValue.User("Pressed", callerActorNumber);
            Instance.SetValue(state, true);
        }

        private void OnButtonHeld()
        {
            int callerActorNumber = _button.IsDrivenByPhysicalInteraction ? Instance.ControllerActorNumber : -2;
            StringValue state = StringValue.User("Held", callerActorNumber);
            Instance.SetValue(state, true);
        }
        
        /// <summary>
        /// Inspector context menu entry that goes through the same path as a real release, so the
        /// value is sent as a user value.
        /// </summary>
        [ContextMenu(nameof(SetButtonReleased))]
        private void SetButtonReleased()
        {
            OnButtonReleased();
        }
        
        [ContextMenu(nameof(SetButtonPressed))]
        private void SetButtonPressed()
        {
            OnButtonPressed();
        }
        
        [ContextMenu(nameof(SetButtonHold))]
        private void SetButtonHold()
        {
            OnButtonHeld();
        }
    }
}
