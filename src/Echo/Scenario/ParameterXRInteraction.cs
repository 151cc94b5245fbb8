using Echo.Scenario.InputProviders;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Echo.Scenario
{
  /// <summary>
  /// Allows users to interact with a parameter using physical hand-based input methods: poke, grab, hover.
  /// </summary>
  public class ParameterXRInteraction : ParameterComponent<XRInteractionInstance>, IUserInputParameter
  {
    [Header("Graphic Values")]
    [SerializeField] private XRInteractionInputProvider _inputProvider;

    private static readonly string[] defaultStateIds = { "Ended", "Started", "Performed" };

    public ParameterInputProvider GetInputProvider()
    {
      return _inputProvider;
    }
    
    #region Unity & Base methods

    public override void OnLinkedToInstance(ParameterController controller)
    {
      base.OnLinkedToInstance(controller);

      // Only react to input provider changes in Explore & Guide Player modes
      if (controller != ParameterController.EXPLORE && controller != ParameterController.GUIDE_PLAYER) {
        return;
      }

      // Attach to input provider
      _inputProvider.AddInteractionStartedListener(OnInteractionStarted);
      _inputProvider.AddInteractionPerformedListener(OnInteractionPerformed);
      _inputProvider.AddInteractionEndedListener(OnInteractionEnded);
    }

    public override void OnBeforeUnlinkFromInstance()
    {
      base.OnBeforeUnlinkFromInstance();

      // Only react to input provider changes in Explore & Guide Player modes
      ParameterController controller = Instance.Controller;
      if (controller != ParameterController.EXPLORE && controller != ParameterController.GUIDE_PLAYER) {
        return;
      }

      // Detach from input provider    
      _inputProvider.RemoveInteractionStartedListener(OnInteractionStarted);
      _inputProvider.RemoveInteractionPerformedListener(OnInteractionPerformed);
      _inputProvider.RemoveInteractionEndedListener(OnInteractionEnded);
    }

    public override void OnChangeStateRequest(ParameterStateChange change)
    {
      if (change.IsEmpty) {
        return;
      }

      // The state is updated from the instance in these cases:
        // 1. The change is user-driven or an editor change (for example, enabling a new scenario).
        // 2. The change comes from another player and is not synchronized over the network.
      bool isUserOrEditorChange = change.changeType == ChangeType.USER_VALUE || change.IsEditorChange;
      bool isReactedChange = !change.IsMine && Synchronization != ParameterComponentSynchronization.NETWORK;

      if (!isUserOrEditorChange && !isReactedChange) {
        return;
      }

      SetInteractionStateManually(Instance.currentValue);
    }

    public override void AddFieldsToJson(JObject json)
    {
      base.AddFieldsToJson(json);

      json["generatesUserValues"] = true;

      if (_inputProvider.UsesStateIds && _inputProvider.StateIds != null) {
        string[] p = _inputProvider.StateIds;
        for (int i = 0; i < defaultStateIds.Length; i++) {
          AddKeyValuePairToJson(json, p[i], defaultStateIds[i]);
        }
      } else {
        string[] values = defaultStateIds;
        foreach (string value in values) {
          AddEnumValueToJson(json, value);
        }
      }
    }

    public override void OnReInitialize()
    {
      base.OnReInitialize();

      // Ensures that participant permissions work properly with this script
      _inputProvider.OnReInitialize();
    }

    #endregion

    #region Interaction

    private void OnInteractionStarted()
    {
      // The system actor is used if the interaction was triggered programmatically.
      int ownerActorNumber = _inputProvider.IsDrivenByPhysicalInteraction ? Instance.ControllerActorNumber : -2;

      // Set the value of the instance
      XRInteractionValue value = XRInteractionValue.User("Started", ownerActorNumber);
      Instance.SetValue(value, signalChange: true);
    }

    private void OnInteractionPerformed()
    {
      // The system actor is used if the interaction was triggered programmatically.
      int ownerActorNumber = _inputProvider.IsDrivenByPhysicalInteraction ? Instance.ControllerActorNumber : -2;

      // Set the value of the instance
      XRInteractionValue value = XRInteractionValue.User("Performed", ownerActorNumber);
      Instance.SetValue(value, signalChange: true);
    }

    private void OnInteractionEnded()
    {
      // The system actor is used if the interaction was triggered programmatically.
      int ownerActorNumber = _inputProvider.IsDrivenByPhysicalInteraction ? Instance.ControllerActorNumber : -2;

      // Set the value of the instance
      XRInteractionValue value = XRInteractionValue.User("Ended", ownerActorNumber);
      Instance.SetValue(value, signalChange: true);
    }

    /// <summary>
    /// Modifies the interactable state manually according to the instance.
    /// Should be called when another participant receives a new instance (so this could be a scenario for companion mode).
    /// </summary>
    private void SetInteractionStateManually(string newValue)
    {
      switch (newValue) {
        case "Started":
          _inputProvider.OverrideState(XRInteractionState.Started);
          break;
        case "Performed":
          _inputProvider.OverrideState(XRInteractionState.Performed);
          break;
        case "Ended":
          _inputProvider.OverrideState(XRInteractionState.Ended);
          break;
        default:
          break;
      }
    }

    #endregion

  }
}
