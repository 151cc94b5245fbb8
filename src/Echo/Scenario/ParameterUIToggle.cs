using Echo.Scenario.InputProviders;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Echo.Scenario
{
  /// <summary>
  /// Triggers an event that is meant to be connected to UI or other default (Unity Editor) events.
  /// </summary>
  public class ParameterUIToggle : ParameterComponent<BooleanInstance>, IUserInputParameter
  {
    [Header("Graphic Values")]
    [SerializeField] private UIToggleInputProvider _inputProvider;

    public ParameterInputProvider GetInputProvider()
    {
      return _inputProvider;
    }

    // Unity & Base methods --------------------------

    private void OnEnable()
    {
      _inputProvider.AddOnEventListener(OnOnEvent);
      _inputProvider.AddOffEventListener(OnOffEvent);
    }

    private void OnDisable()
    {
      _inputProvider.RemoveOnEventListener(OnOnEvent);
      _inputProvider.RemoveOffEventListener(OnOffEvent);
    }

    public override void OnChangeStateRequest(ParameterStateChange change)
    {
      if (change.IsEmpty) {
        return;
      }

      // Since toggle ui is a user-driven state, we don't update it unless the change is user-driven
      if (change.changeType != ChangeType.USER_VALUE && change.IsMine) {
        return;
      }

      bool newValue = Instance.currentValue;
      ToggleState newState = newValue ? ToggleState.On : ToggleState.Off;
      _inputProvider.OverrideState(newState);
    }

    public override void AddFieldsToJson(JObject json)
    {
      base.AddFieldsToJson(json);

      json["generatesUserValues"] = true;

      foreach (string value in ParameterEnumValues.DEFAULT_BOOLEAN_VALUES) {
        AddEnumValueToJson(json, value);
      }
    }

    private void OnOnEvent()
    {
      SetInstanceValue(true);
    }

    private void OnOffEvent()
    {
      SetInstanceValue(false);
    }

    private void SetInstanceValue(bool instanceValue)
    {
      // Only apply user values in Explore & Guide Player modes, when the instance is linked.
      // This prevents interacting with UI buttons on different scenarios, when this shouldn't be possible.
      // It also ensures that when this parameter is paused, interactions with it should not overwrite its paused state.
      ParameterController controller = Instance.Controller;

      if (!Instance.IsLinked ||
        (controller != ParameterController.EXPLORE && controller != ParameterController.GUIDE_PLAYER)) {
        return;
      }

      // Get the actor number of the player that owns this script.
      int controllerActorNumber = Instance.ControllerActorNumber;

      // Set the value of the instance
      BooleanValue value = BooleanValue.User(instanceValue, controllerActorNumber);
      Instance.SetValue(value, signalChange: true);
    }
  }
}
