/*
 * Holds interactable data in two forms. InteractableContent is a serializable editor-side record
 * whose parameter list can be deep copied. InteractableInstance is the runtime object that owns
 * one ParameterInstance per parameter and routes scenario, condition, user and fallback actions to
 * them by parameter title. An instance is built by FromComponent, then initialized for either the
 * operator or the participant role, which subscribes it to each parameter's events. Those events
 * are re-raised with the interactable identifier added to the JObject, and incoming change
 * messages are dispatched by ChangeType.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Echo.AI;
using Echo.Shared;
using Newtonsoft.Json.Linq;

namespace Echo.Scenario
{

    /// <summary>
    /// Content holder for interactables in the scenario editor
    /// </summary>
    [Serializable]
    public struct InteractableContent
    {
        public string                referenceId;
        public string                title;
        public string                imageFileName;
        public InteractableMetaData  meta;
        public List<ParameterData>   parameters;

        /// <summary>
        /// Only title and referenceId are checked; imageFileName, meta and parameters can be empty
        /// or null and still pass.
        /// </summary>
        public bool IsValid()
        {
            return !string.IsNullOrEmpty(title)
                && !string.IsNullOrEmpty(referenceId);
        }

        /// <summary>
        /// The copy gets a new parameters list filled with ParameterData.DeepCopy results, so edits
        /// to the copy's list leave this one untouched. meta is assigned directly. parameters must
        /// not be null, because LINQ Select throws ArgumentNullException on a null source.
        /// </summary>
        public InteractableContent DeepCopy()
        {
            return new InteractableContent
            {
                referenceId   = this.referenceId,
                title         = this.title,
                imageFileName = this.imageFileName,
                meta          = this.meta,
                parameters    = this.parameters
                    .Select(parameter => parameter.DeepCopy())
                    .ToList()
            };
        }
    }


    /// <summary>
    /// Data holder for interactables in a scenario application
    /// </summary>
    [Serializable]
    public class InteractableInstance
    {
        #region Exposed Fields

        /// <summary>
        /// The identifier is the source of InstanceId in FromComponent and the value written into
        /// every forwarded parameter event. FromComponent returns null when it is empty.
        /// </summary>
        [Header("Identification")]
        [SerializeField, GeneratableGuid] private string _interactableIdentifier;
        [SerializeField, ReferenceId]     private string _referenceId;

        [Header("Content")] 
        [SerializeField] private string _title;
        [SerializeField] private string _imageFileName;

        [Header("Interaction")]
        [SerializeField]        private AICharacterActionType _aiInteraction;
        [SerializeField, TextArea] private string                _description;

        #endregion

        /// <summary>
        /// Stays -1 unless the instance comes from FromComponent, which derives it from the
        /// identifier with StringUtility.FromGuidToInt64.
        /// </summary>
        public long InstanceId { get; private set; } = -1;

        #region Properties

        public string Title                                    => _title;
        public string Description                              => _description;
        public AICharacterActionType AIInteraction             => _aiInteraction;
        public string ImageFileName => _imageFileName;
        public string ReferenceId => _referenceId;
        public string InteractableIdentifier => _interactableIdentifier;

        /// <summary>
        /// Both events fire only after one of the InitializeParameters methods has subscribed to
        /// the parameters. They carry the parameter's own JObject, tagged with
        /// interactableIdentifier.
        /// </summary>
        public event Action<JObject> ParameterChanged;
        public event Action<JObject> ParameterCanceledFieldChange;

        /// <summary>
        /// _component and a populated _parameters list are set only by FromComponent. An instance
        /// made any other way has no component and no parameters, so Link needs a
        /// FromComponent-built instance.
        /// </summary>
        private InteractableComponent        _component;
        private List<ParameterInstance>      _parameters = new();
        /// <summary>
        /// Stored by InitializeParametersForOperator and read later by
        /// ReInitializeParametersForOperator and OnParameterUpdateReceivedForOperator, so those two
        /// must run after it.
        /// </summary>
        private ScenarioLoadContext          _scenarioLoadContext;

        public InteractableComponent  Component => _component;

        #endregion


        #region Public Methods

        /// <summary>
        /// Stricter than InteractableContent.IsValid: it also requires the identifier and the image
        /// file name. The description is not checked.
        /// </summary>
        public bool IsValid()
        {
            return !string.IsNullOrEmpty(_interactableIdentifier)
                && !string.IsNullOrEmpty(_referenceId)
                && !string.IsNullOrEmpty(_title)
                && !string.IsNullOrEmpty(_imageFileName);
        }

        /// <summary>
        /// Set all the parameters to their default values
        /// </summary>
        public void InitializeParametersForOperator(InteractableData data, ScenarioLoadContext context)
        {
            // Stored before the loop because both the loop and later operator methods read it.
            _scenarioLoadContext = context;
            
            foreach (ParameterInstance parameter in _parameters)
            {
                // Nothing in this class removes these handlers. Initializing the same instance
                // twice would forward each change twice, so run one initialization per instance.
                parameter.Changed += OnParameterChanged;
                
                // Cancellations are relayed on the operator side only when the scenario runs
                // without participants or in explore mode.
                if (_scenarioLoadContext.IsLoadedWithoutParticipants || _scenarioLoadContext.IsLoadedByExplore)
                    parameter.CanceledValueChange += OnParameterCanceledValueChange;
                
                // A parameter with no matching entry in data.interactableContent is skipped and
                // keeps its current values.
                if (ParameterUtility.GetDataFromInteractableContent(parameter, data.interactableContent,
                        out ParameterData paramData))
                {
                    parameter.InitializeDefaultValuesForOperator(paramData, context);
                }
            }
        }

        /// <summary>
        /// Reuses the load context saved by InitializeParametersForOperator and does not
        /// resubscribe events, so it must follow that call. Each matched parameter gets its
        /// defaults restored, then its current action deleted, then OnReInitialize. Unmatched
        /// parameters are left alone.
        /// </summary>
        public void ReInitializeParametersForOperator(InteractableData data)
        {
            foreach (ParameterInstance parameter in _parameters)
            {
                if (ParameterUtility.GetDataFromInteractableContent(parameter, data.interactableContent,
                        out ParameterData paramData))
                {
                    parameter.InitializeDefaultValuesForOperator(paramData, _scenarioLoadContext);
                    parameter.DeleteCurrentAction();
                    
                    parameter.OnReInitialize();
                }
            }
        }

        /// <summary>
        /// Set all the parameters to their default values
        /// </summary>
        public void InitializeParametersForParticipant(int controllerActorNumber)
        {
            // Unlike the operator path, cancellations are always forwarded here. Defaults come
            // from the controlling actor number rather than from content data.
            foreach (var parameter in _parameters)
            {
                parameter.Changed += OnParameterChanged;
                parameter.CanceledValueChange += OnParameterCanceledValueChange;
                
                parameter.InitializeDefaultValuesForParticipant(controllerActorNumber);
            }
        }
        
        /// <summary>
        /// Only calls OnReInitialize; it neither restores defaults nor deletes actions, unlike the
        /// operator version.
        /// </summary>
        public void ReInitializeParametersForParticipant()
        {
            foreach (var parameter in _parameters)
            {
                parameter.OnReInitialize();
            }
        }

        /// <summary>
        /// Initialize a parameter based on a ScenarioActionData.
        /// </summary>
        public void InitializeScenarioParameterForOperator(ScenarioActionData dataPoint)
        {
            // The lookup uses GetParameter's exact title match; a missing title only warns and
            // changes nothing.
            ParameterInstance parameter = GetParameter(dataPoint.parameterTitle);
            if (parameter == null)
            {
                Debug.LogWarning($"[Interactable] Failed to find parameter {dataPoint.parameterTitle} on interactable {_title} during scenario start. Please check the scenario data.");
                return;
            }
            
            parameter.InitializeScenarioValuesForOperator(dataPoint);
        }

        /// <summary>
        /// Forwards Update to every parameter in list order.
        /// </summary>
        public void Update()
        {
            foreach (var parameter in _parameters)
            {
                parameter.Update();
            }
        }

        /// <summary>
        /// Pause all currently ongoing actions on all the parameters of this interactable
        /// </summary>
        public void PauseParameters()
        {
            foreach (var parameter in _parameters)
            {
                parameter.PauseValueUpdate();
            }
        }
        
        /// <summary>
        /// Resume all currently ongoing actions on all the parameters of this interactable
        /// </summary>
        public void ContinueParameters()
        {
            foreach (var parameter in _parameters)
            {
                parameter.ContinueValueUpdate();
            }
        }
        
        /// <summary>
        /// Stop all currently ongoing actions on all the parameters of this interactable
        /// </summary>
        public void StopParameters()
        {
            foreach (var parameter in _parameters)
            {
                parameter.StopValueUpdate();
            }
        }

        /// <summary>
        /// Load action depending on the trigger condition
        /// This method can get called both when directly
        /// triggered as an operator as when receiving a 
        /// trigger action from a participant.
        /// </summary>
        public void OnConditionTrigger(ConditionActionData actionData, ActionLoadContext context)
        {
            // The lookup comes first, so an unknown title leaves all state untouched.
            ParameterInstance parameter = GetParameter(actionData.parameterTitle);
            if (parameter == null)
            {
                Debug.LogWarning($"[Interactable] Failed to find parameter {actionData.parameterTitle} on interactable {_title} during condition trigger. Please check the condition data.");
                return;
            }

            // Read once and used for the duplicate check and as the base for the increase/decrease
            // and speed adjustments below.
            var currentValue = parameter.GetCurrentJValue();

            // This will make sure trigger states that get executed more than once, 
            // will not result in extra actions being loaded.
            if (!parameter.AcceptsDuplicateValueAssignment &&
                JValueUtility.CompareValues(currentValue, actionData.newEndValue, ComparisonOperator.EQUALS))
            {
                // The comparison uses the raw newEndValue before any increase/decrease rewriting.
                // A relative action is therefore skipped only when its stored end value already
                // equals the current value.
                return;
            }

            // The two checks below are independent, so one action can have both its end value and
            // its duration rewritten.
            ParameterProgressType type = (ParameterProgressType)actionData.progressType;

            if (ScenarioUtility.IsIncreaseOrDecreaseBasedProgress(type))
            {
                // actionData is passed by ref, so the rewritten data replaces it for the speed
                // step and both load calls that follow.
                ScenarioUtility.BaseEndValueOnIncreaseOrDecrease(currentValue, ref actionData);
            }

            if (ScenarioUtility.IsSpeedBasedProgress(type))
            {
                // Runs after the end value step, so it receives the already adjusted actionData.
                ScenarioUtility.BaseActionDurationOnSpeed(currentValue, ref actionData);
            }
            
            // The parameter is signalled before the action is loaded. The false argument fills the
            // slot that OnUserConditionTrigger passes as mayChangeStateMachine, so triggers taking
            // this path always pass false.
            parameter.SignalConditionActionLoad(actionData, context);
            parameter.LoadConditionAction(actionData, false, context.ownerActorNumber);
        }
        
        /// <summary>
        /// Load action depending on the user interact condition
        /// This method can get called both when directly		
        /// triggered as an operator as when receiving an 
        /// interact action from a participant.
        /// </summary>
        public void OnUserConditionTrigger(ConditionActionData actionData, ActionLoadContext context)
        {
            ParameterInstance parameter = GetParameter(actionData.parameterTitle);
            if (parameter == null)
            {
                Debug.LogWarning($"[Interactable] Failed to find parameter {actionData.parameterTitle} on interactable {_title} during condition trigger. Please check the condition data.");
                return;
            }
            
            var currentValue = parameter.GetCurrentJValue();

            // This will make sure trigger states that get executed more than once, 
            // will not result in extra actions being loaded.
            if (!parameter.AcceptsDuplicateValueAssignment &&
                JValueUtility.CompareValues(currentValue, actionData.newEndValue, ComparisonOperator.EQUALS))
            {
                return;
            }

            ParameterProgressType type = (ParameterProgressType)actionData.progressType;

            if (ScenarioUtility.IsIncreaseOrDecreaseBasedProgress(type))
            {
                ScenarioUtility.BaseEndValueOnIncreaseOrDecrease(currentValue, ref actionData);
            }

            // Unlike OnConditionTrigger, user actions always get their duration derived from
            // speed, even when the progress type is not speed-based.
            if (ScenarioUtility.IsSpeedBasedProgress(type) || context.isUserAction)
            {
                ScenarioUtility.BaseActionDurationOnSpeed(currentValue, ref actionData);
            }
            
            parameter.SignalConditionActionLoad(actionData, context);
            // User actions go to LoadUserAction; other triggers are loaded as condition actions.
            if (context.isUserAction)
                parameter.LoadUserAction(actionData);
            else
            {
                // Only an owner of type GUIDE passes false here; every other owner passes true.
                bool mayChangeStateMachine = context.Owner != EchoAppType.GUIDE;
                parameter.LoadConditionAction(actionData, mayChangeStateMachine, context.ownerActorNumber);
            }
        }
        
        /// <summary>
        /// Load action based on the start scenario action. This method is the 
        /// reaction to when the start scenario action is executed, be it by
        /// the operator or by the participant
        /// </summary>
        public void OnScenarioStartForOperator(ScenarioActionData actionData)
        {
            //Check if the current parameter is changed by this action
            ParameterInstance parameter = GetParameter(actionData.parameterTitle);
            if (parameter == null)
            {
                Debug.LogWarning($"[Interactable] Failed to find parameter {actionData.parameterTitle} on interactable {_title} during scenario start. Please check the scenario data.");
                return;
            }

            // The parameter handles the scenario start before the action loads. null is passed as
            // synchronization info, whereas the participant handler forwards the info it received.
            parameter.OnScenarioStartForOperator(actionData);
            parameter.LoadScenarioAction(actionData, null);
        }

        public void OnParameterUpdateReceivedForParticipant(ChangeInfo change, SynchronizationInfo synchronizationInfo)
        {
            ParameterInstance parameter = GetParameter(change.parameterTitle);
            if (parameter == null)
            {
                Debug.LogWarning($"[Interactable] Failed to find parameter {change.parameterTitle} on interactable {_title} while receiving a parameter value change. Please check the request data.");
                return;
            }

            // Change types not listed here are ignored without a warning. The action types carry
            // their payload as a JToken in change.value and are parsed with the matching
            // FromJToken before loading.
            switch (change.changeType)
            {
                case ChangeType.INITIALIZATION_VALUE:
                    parameter.OnValueUpdateReceivedForParticipant(change);
                    
                    //This can happen when receiving a reset scenario, in this case we want this action
                    //to get deleted from all the participants when pressing play again.
                    parameter.DeleteCurrentAction();
                    break;
                case ChangeType.SCENARIO_VALUE:
                    parameter.OnValueUpdateReceivedForParticipant(change);
                    break;
                case ChangeType.USER_VALUE:
                    parameter.OnValueUpdateReceivedForParticipant(change);
                    break;
                case ChangeType.SCENARIO_ACTION:
                    var data = ScenarioActionData.FromJToken(change.value);
                    parameter.LoadScenarioAction(data, synchronizationInfo);
                    break;
                case ChangeType.CONDITION_ACTION:
                    var conditionData = ConditionActionData.FromJToken(change.value);
                    // Condition actions received here pass true in the state-machine slot, unlike
                    // OnConditionTrigger, which passes false.
                    parameter.LoadConditionAction(conditionData, true, change.ownerActorNumber);
                    break;
                case ChangeType.USER_ACTION:
                    var userActionData = ConditionActionData.FromJToken(change.value);
                    parameter.LoadUserAction(userActionData);
                    break;
                case ChangeType.FALLBACK_ACTION:
                    var fallbackData = FallbackActionData.FromJToken(change.value);
                    parameter.LoadFallbackAction(fallbackData);
                    break;
            }
        }

        public void OnParameterUpdateReceivedForOperator(ChangeInfo change)
        {
            var parameter = GetParameter(change.parameterTitle);
            if (parameter == null)
            {
                Debug.LogWarning($"[Interactable] Failed to find parameter {change.parameterTitle} on interactable {_title} while receiving a parameter value change.");
                return;
            }

            // The operator handles only user values and condition, user and fallback actions;
            // initialization and scenario changes fall through unhandled.
            switch (change.changeType)
            {
                case ChangeType.USER_VALUE:
                    parameter.OnValueUpdateReceivedForOperator(change);
                    break;
                case ChangeType.CONDITION_ACTION:
                    var conditionData = ConditionActionData.FromJToken(change.value);
                    parameter.LoadConditionAction(conditionData, true, change.ownerActorNumber);
                    break;
                case ChangeType.USER_ACTION:
                    var userAction = ConditionActionData.FromJToken(change.value);
                    // Reads _scenarioLoadContext, so InitializeParametersForOperator must have
                    // run. In a non-local single-player session the signal is skipped, but the
                    // action is still loaded.
                    if(!_scenarioLoadContext.IsLoadedAsNonLocalSinglePlayerSession)
                    { 
                        // The context is built from change.ownerActorNumber, the actor recorded on
                        // the incoming change.
                        ActionLoadContext context = ActionLoadContext.UserAction(change.ownerActorNumber);
                        parameter.SignalConditionActionLoad(userAction, context);
                    }
                    parameter.LoadUserAction(userAction);
                    break;
                case ChangeType.FALLBACK_ACTION:
                    var fallbackData = FallbackActionData.FromJToken(change.value);
                    if (!_scenarioLoadContext.IsLoadedAsNonLocalSinglePlayerSession)
                    {
                        parameter.SignalFallbackActionLoad(fallbackData, change.ownerActorNumber);
                    }
                    parameter.LoadFallbackAction(fallbackData);
                    break;
            }
        }

        /// <summary>
        /// A linear scan that returns the first parameter whose Title equals the argument, using
        /// ordinal, case-sensitive string equality. Later duplicates are never returned. A miss
        /// returns null, and every caller in this class checks for it.
        /// </summary>
        public ParameterInstance GetParameter(string parameterTitle)
        {
            foreach (var param in _parameters)
            {
                if (param.Title == parameterTitle)
                    return param;
            }

            return null;
        }

        /// <summary>
        /// Looks up the parameter by actionData.parameterTitle and passes the whole actionData on
        /// to CancelValueUpdate.
        /// </summary>
        public void CancelParameterValueUpdate(ConditionActionData actionData)
        {
            var parameter = GetParameter(actionData.parameterTitle);
            if(parameter == null)
            {
                Debug.LogWarning($"[Interactable] Failed to find parameter {actionData.parameterTitle} on interactable {_title} while receiving a parameter value change cancelation.");
                return;
            }

            parameter.CancelValueUpdate(actionData);
        }

        /// <summary>
        /// Reset the given parameter to the default value.
        /// </summary>
        public void ResetParameterToDefaultValue(string parameterTitle)
        {
            ParameterInstance parameter = GetParameter(parameterTitle);
            if (parameter == null)
            {
                Debug.LogWarning($"[Interactable] Failed to find parameter {parameterTitle} on interactable {_title} while resetting to default value.");
                return;
            }

            parameter.ResetToDefaultValue();
        }

        /// <summary>
        /// Link this interactable instance to the corresponding interactable
        /// component that is tied to it. 
        /// </summary>
        public void Link(ParameterController controller)
        {
            // _component is set only by FromComponent, so this needs a FromComponent-built
            // instance. The component is pointed back at this instance before the parameters are
            // linked to the controller.
            _component.SetInstance(this);

            foreach (var parameter in _parameters)
                parameter.Link(controller);
        }
        
        /// <summary>
        /// Unlink this interactable instance to the corresponding interactable
        /// component that is tied to it. 
        /// </summary>
        public void UnLink()
        {
            // Only the parameters are unlinked; the component is not touched, so the SetInstance
            // call from Link is not reversed.
            foreach(var parameter in _parameters)
                parameter.UnLink();
        }

        public void OnEvaluationFinished()
        {
            foreach(var parameter in _parameters)
                parameter.OnEvaluationFinished();
        }

        #endregion

        #region Private Helpers

        private void OnParameterChanged(JObject change)
        {
            // Writes into the JObject raised by the parameter itself, overwriting any existing
            // interactableIdentifier key. If nothing subscribes, the tagged object is dropped.
            change["interactableIdentifier"] = _interactableIdentifier;
            ParameterChanged?.Invoke(change);
        }

        private void OnParameterCanceledValueChange(JObject change)
        {
            // Same tagging as OnParameterChanged, routed to ParameterCanceledFieldChange.
            change["interactableIdentifier"] = _interactableIdentifier;
            ParameterCanceledFieldChange?.Invoke(change);
        }

        #endregion
        
        public static InteractableInstance FromComponent(InteractableComponent component)
        {
            // The component's existing Instance supplies the serialized fields. A new object is
            // returned instead, with its parameters built from the component itself.
            InteractableInstance comp = component.Instance;
            // An empty identifier returns null, since InstanceId below is derived from it.
            if (string.IsNullOrEmpty(comp._interactableIdentifier))
            {
                Debug.LogWarning(
                    $"Interactable instance creation failed. The interactable component {component.name} does not have an interactable identifier.");
                return null;
            }

            return new InteractableInstance
            {
                _interactableIdentifier = comp._interactableIdentifier,
                _referenceId            = comp._referenceId,
                _title                  = comp._title,
                _imageFileName          = comp._imageFileName,
                _description            = comp._description,
                _aiInteraction          = comp._aiInteraction,
                _parameters             = ParameterInstance.FromInteractableComponent(component),
                InstanceId              = StringUtility.FromGuidToInt64(comp._interactableIdentifier),
                _component              = component
            };
        }
    }
}
