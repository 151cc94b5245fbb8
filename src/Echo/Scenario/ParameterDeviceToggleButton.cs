/*
 * Flips a boolean parameter each time an Input System action starts. The action is subscribed and
 * enabled at link, and unsubscribed and disabled before unlink, but only for EXPLORE and
 * GUIDE_PLAYER controllers. Each press writes the negation of the current value as a user value,
 * tagged with the controlling actor.
 */
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Echo.Scenario
{
    public class ParameterDeviceToggleButton : ParameterComponent<BooleanInstance>
    {
        [Header("Graphic Values")]
        [SerializeField]
        private InputAction _inputAction;

        public override void OnLinkedToInstance(ParameterController controller)
        {
            base.OnLinkedToInstance(controller);

            if (controller != ParameterController.EXPLORE && controller != ParameterController.GUIDE_PLAYER)
            {
                // Src : Controllers that do not require device input
                return;
            }

            // Subscribes before enabling, so the first start of the action is not missed.
            _inputAction.started += OnButtonPressed;
            _inputAction.Enable();
        }

        public override void OnBeforeUnlinkFromInstance()
        {
            base.OnBeforeUnlinkFromInstance();

            var controller = Instance.Controller;
            if (controller != ParameterController.EXPLORE && controller != ParameterController.GUIDE_PLAYER)
            {
                // Src : Controllers that do not require device input
                return;
            }

            // The removal relies on Instance.Controller still matching the controller given at
            // link.
            _inputAction.started -= OnButtonPressed;
            _inputAction.Disable();
        }

        public override void OnChangeStateRequest(ParameterStateChange change)
        {
        }

        public override void AddFieldsToJson(JObject json)
        {
            base.AddFieldsToJson(json);
            json["generatesUserValues"] = true;

            foreach (var defaultValue in ParameterEnumValues.DEFAULT_BOOLEAN_VALUES)
            {
                AddEnumValueToJson(json, defaultValue);
            }
        }

        private void OnButtonPressed(InputAction.CallbackContext context)
        {
            var actorNumber = Instance.ControllerActorNumber;
            // The toggle reads the value at press time: false becomes true and true becomes false,
            // however often it was pressed before.
            var value = !Instance.currentValue;
            var booleanValue = BooleanValue.Current(value, ChangeType.USER_VALUE, actorNumber);
            Instance.SetValue(booleanValue);
        }

        [ContextMenu("SetButtonPressed")]
        private void SetButtonPressed()
        {
            // A default context is passed only because the handler never reads it.
            OnButtonPressed(default);
        }
    }
}
