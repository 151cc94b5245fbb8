/*
 * Links a physical toggle-button input provider to a string parameter in both directions. Button
 * on and off events become user values "On" or "Off" set on the instance. Incoming state changes
 * push the instance's current value back onto the buttons through OverrideState. Listeners are
 * attached in OnEnable and removed in OnDisable, so button events reach the parameter only while
 * the component is enabled.
 */
using Echo.Scenario.InputProviders;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Echo.Scenario
{
   public class ParameterPhysicalToggleButtons : ParameterComponent<PhysicalToggleButtonsInstance>, IUserInputParameter
   {
      #region Public Interface

      public ParameterInputProvider GetInputProvider()
      {
         return _toggleButtons;
      }
      
      #endregion

      #region MonoBehaviour Functions

      [Header("Graphic Values")]
      [SerializeField] private ToggleButtonInputProvider _toggleButtons;
      
      private void OnEnable()
      {
         // The same method groups are passed here and in OnDisable, so the removal there matches
         // these registrations exactly.
         _toggleButtons.AddOnEventListener(OnButtonOn);
         _toggleButtons.AddOffEventListener(OnButtonOff);
      }

      private void OnDisable()
      {
         _toggleButtons.RemoveOnEventListener(OnButtonOn);
         _toggleButtons.RemoveOffEventListener(OnButtonOff);
      }

      #endregion
      
      #region Parameter

      public override void OnReInitialize()
      {
         base.OnReInitialize();
         _toggleButtons.OnReInitialize();
      }

      public override void OnChangeStateRequest(ParameterStateChange change)
      {
         if (change.IsEmpty) return;
         // Editor changes always reach the buttons. Other changes flagged IsMine are dropped, so
         // only editor changes and changes not marked as mine override the button state.
         if (!change.IsEditorChange)
         {
            if (change.IsMine)
            {
               return;
            }
         }

         SetToggleButtonsStateManually(Instance.currentValue);
      }
      
      public override void AddFieldsToJson(JObject json)
      {
         base.AddFieldsToJson(json);
         json["generatesUserValues"] = true;
         // Every ToggleState name is offered as a value, but SetToggleButtonsStateManually acts
         // only on "On" and "Off". Any other value leaves the buttons as they are.
         foreach (string toggleName in System.Enum.GetNames(typeof(ToggleState)))
         {
            AddEnumValueToJson(json, toggleName);
         }
      }
      
      #endregion

      #region Internal
      
      private void SetToggleButtonsStateManually(string newValue)
      {
         switch (newValue)
         {
            case "On":
               _toggleButtons.OverrideState(ToggleState.On);
               break;
            case "Off":
               _toggleButtons.OverrideState(ToggleState.Off);
               break;
         }
      }

      private void OnButtonOff()
      {
         // The controller's actor number is used only when the toggle was driven by physical
         // interaction; otherwise -2 is passed as the actor number.
         int actorNumber = _toggleButtons.IsDrivenByPhysicalInteraction ? Instance.ControllerActorNumber : -2;
         StringValue value = StringValue.User("Off", actorNumber);
         Instance.SetValue(value, true);
      }

      private void OnButtonOn()
      {
         int actorNumber = _toggleButtons.IsDrivenByPhysicalInteraction ? Instance.ControllerActorNumber : -2;
         StringValue value = StringValue.User("On", actorNumber);
         Instance.SetValue(value, true);
      }
      
      #endregion
      
      #region Editor
      
      /// <summary>
      /// Context-menu helper that sets the button visually first and then raises the same user
      /// value that a real press of that button would.
      /// </summary>
      [ContextMenu("SetButtonOff")]
      private void SetButtonOff()
      {
         SetToggleButtonsStateManually("Off");
         OnButtonOff();
      }
      
      [ContextMenu("SetButtonOn")]
      private void SetButtonOn()
      {
         SetToggleButtonsStateManually("On");
         OnButtonOn();
      }

      #endregion
   }
}
