using Echo.Scenario.InputProviders;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Echo.Scenario
{
  public class ParameterUIButton : ParameterComponent<UIButtonInstance>, IUserInputParameter
  {
    [Header("Graphic Values")]
    [SerializeField] private UIButtonInputProvider _inputProvider;

    public ParameterInputProvider GetInputProvider()
    {
      return _inputProvider;
    }

    private void OnEnable()
    {
      // Attach button press
      if (_inputProvider == null) {
        Debug.LogWarning("Missing input provider on enable for " + name + ".");
        return;
      }

      _inputProvider.AddPressListener(OnButtonClicked);
    }

    private void OnDisable()
    {
      // Remove button press
      if (_inputProvider == null) {
        Debug.LogWarning("Missing input provider on disable for " + name + ".");
        return;
      }

      _inputProvider.RemovePressListener(OnButtonClicked);
    }
    
    public override void OnChangeStateRequest(ParameterStateChange change)
    {
      // Note that this does *not* intentionally reset the UI button state (to release) on scenario change updates.
      // This means that if a mode change were to set the state to pressed, this would cause an instantaneous event (let's say a jump).
      // This example case is not something we anticipate needing, so currently a mode change can restyle inputs with the same state.
    }

    public override void AddFieldsToJson(JObject json)
    {
      base.AddFieldsToJson(json);

      json["generatesUserValues"] = true;

      string[] values = {
        "Released",
        "Pressed"
      };

      foreach (string value in values) {
        AddEnumValueToJson(json, value);
      }
    }

    /// <summary>
    /// This is called on both Mentor and Protege when the input button is pressed using the layer checks found in the VR input map.
    /// If this is the master client and owner, the instance value will be updated and synchronized.
    /// </summary>
    private void OnButtonClicked()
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
      StringValue instanceValue = StringValue.User("Pressed", controllerActorNumber);
      Instance.SetValue(instanceValue, signalChange: true);
    }
  }
}
