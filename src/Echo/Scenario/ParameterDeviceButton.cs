/*
 * Turns a device button's press, hold and release callbacks into user values of a button
 * parameter. Listeners are added in OnLinkedToInstance and removed in OnBeforeUnlinkFromInstance,
 * and both do this only for EXPLORE and GUIDE_PLAYER controllers, so other controllers receive no
 * device input. Each callback writes "Pressed", "Held" or "Released" along with the controlling
 * actor's number. Incoming state requests change nothing. The input provider is exposed through
 * IUserInputParameter and is reinitialized along with the constraints.
 */
using Newtonsoft.Json.Linq;
using UnityEngine;
using Echo.Scenario.InputProviders;

namespace Echo.Scenario
{
    public class ParameterDeviceButton : ParameterComponent<ButtonInstance>, IUserInputParameter
    {
        [Header("Graphic Values")]
        [SerializeField]
        private DeviceButtonInputProvider _inputProvider;

        public override void OnLinkedToInstance(ParameterController controller)
        {
            base.OnLinkedToInstance(controller);

            // The unlink check reads Instance.Controller, so it must still match this controller
            // for the removals to pair with these additions.
            if (controller != ParameterController.EXPLORE && controller != ParameterController.GUIDE_PLAYER)
            {
                // Src : Controllers that do not require device input
                return;
            }

            _inputProvider.AddPressListener(OnButtonPressed);
            _inputProvider.AddHoldListener(OnButtonHeld);
            _inputProvider.AddReleaseListener(OnButtonReleased);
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

            _inputProvider.RemovePressListener(OnButtonPressed);
            _inputProvider.RemoveHoldListener(OnButtonHeld);
            _inputProvider.RemoveReleaseListener(OnButtonReleased);
        }

        public override void OnChangeStateRequest(ParameterStateChange change)
        {
           
        }

        public override void AddFieldsToJson(JObject json)
        {
            base.AddFieldsToJson(json);
            json["generatesUserValues"] = true;

            // These strings must match the ones the three callbacks write.
            var buttonConditions = new[]
            {
                "Released", "Held",
                "Pressed"
            };

            foreach (var condition in buttonConditions)
            {
                AddEnumValueToJson(json, condition);
            }
        }

        public override void OnReInitialize()
        {
            base.OnReInitialize();
            // Also resets the provider's own input state.
            _inputProvider.OnReInitialize();
        }

        public ParameterInputProvider GetInputProvider()
        {
            return _inputProvider;
        }

        private void OnButtonPressed()
        {
            var actorNumber = Instance.ControllerActorNumber;
            var buttonValue = ButtonValue.User("Pressed", actorNumber);
            Instance.SetValue(buttonValue);
        }

        private void OnButtonHeld()
        {
            var actorNumber = Instance.ControllerActorNumber;
            var buttonValue = ButtonValue.User("Held", actorNumber);
            Instance.SetValue(buttonValue);
        }

        private void OnButtonReleased()
        {
            var actorNumber = Instance.ControllerActorNumber;
            var buttonValue = ButtonValue.User("Released", actorNumber);
            Instance.SetValue(buttonValue);
        }

        /// <summary>
        /// Context menu entries call the handlers directly, which check neither the link nor the
        /// controller.
        /// </summary>
        [ContextMenu("SetButtonPressed")]
        private void SetButtonPressed()
        {
            OnButtonPressed();
        }

        [ContextMenu("SetButtonHold")]
        private void SetButtonHold()
        {
            OnButtonHeld();
        }

        [ContextMenu("SetButtonReleased")]
        private void SetButtonReleased()
        {
            OnButtonReleased();
        }
    }
}
