/*
 * Holds a parameter's runtime state and drives a single pending action (scenario, user, condition
 * or fallback), which Update advances each frame. The action is applied through the virtual hooks
 * and returned to ParameterActionPool when its lifecycle ends. The Load methods decide which
 * incoming action may take the slot: a user action blocks condition actions, and an equal action
 * of the same kind is ignored. SignalChange checks value changes against the linked component's
 * constraint, either reverting through OnResetFromConstraint or recording the accepted value, and
 * then raises Changed with a reused JObject. A cached default JValue is the target of fallback
 * resets and is refreshed whenever actions finish.
 */
using System;
using System.Collections.Generic;
using Echo.Shared;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Echo.Scenario
{
    // This class provides an itnerface for storing parameter data at runtime.
    // It receives calls to update, apply and new values or actions, and it forwards these to its assigned component.
    // It also acts as an interface to the parameter's controller, so the component does not have to store this information.
    [Serializable]
    public abstract class ParameterInstance
    {
        /// <summary>
        /// Subscribers receive the shared _change object. It is cleared and refilled on every
        /// signal, so any subscriber that keeps it must copy it.
        /// </summary>
        public event Action<JObject> Changed;
        /// <summary>
        /// Raised only by SignalCanceledValueChange, with parameterTitle and fieldValue keys in the
        /// same shared object.
        /// </summary>
        public event Action<JObject> CanceledValueChange;

        public const string TITLE_FIELD_NAME = "title";
        public const string DEFAULT_VALUE_FIELD_NAME = "defaultValue";
        public const string CURRENT_VALUE_FIELD_NAME = "currentValue";
        public const string MIN_VALUE_FIELD_NAME = "minValue";
        public const string MAX_VALUE_FIELD_NAME = "maxValue";
        public const string START_VALUE_FIELD_NAME = "startValue";
        public const string END_VALUE_FIELD_NAME = "endValue";
        public const string DURATION_FIELD_NAME = "duration";
        public const string SPEED_FIELD_NAME = "speed";
        public const string DELAY_FIELD_NAME = "delay";
        public const string DATA_TYPE_FIELD_NAME = "dataType";
        public const string CONFIGURABLE_FIELD_NAME = "configurable";

        [Header("Identity Values")]
        [SerializeField] protected string title;

        [Header("Optional Values")]
        [Tooltip("If set, the parameter will always use this fallback duration when resetting to its default value.")]
        public Optional<float> fallbackDuration = new();

        public virtual bool AcceptsDuplicateValueAssignment => false;
        /// <summary>
        /// False until an initialize method assigns a controller other than NONE. It also stays
        /// false while paused, and after StopValueUpdate until OnReInitialize clears the flags.
        /// </summary>
        public bool IsUpdateReady => Controller != ParameterController.NONE && !IsPaused && !IsStopped;
        /// <summary>
        /// Stays -1 until initialization: the operator sets it to 1 and a participant sets the
        /// number passed in. It is the owner used for fallback actions, state change requests and
        /// constraint reverts.
        /// </summary>
        public int ControllerActorNumber { get; set; } = -1;
        public string Title => title;

        public bool IsPaused { get; private set; }
        public bool IsStopped { get; private set; }

        public bool IsLinked { get; private set; }
        public bool IsConstrained { get; private set; }
        /// <summary>
        /// Only one action is held. Every Load method except LoadScenarioAction first decides what
        /// happens to the action already in the slot.
        /// </summary>
        public bool IsBusyActing => _actionToApply != null;

        public ParameterController Controller { get; private set; }

        /// <summary>
        /// Reused for every event payload, and every raise clears it first.
        /// </summary>
        private readonly JObject _change = new();

        private ParameterAction _actionToApply;
        private ParameterComponentBase _component;

        /// <summary>
        /// The default the parameter falls back to. SetDefaultValue sets it, and so does a
        /// participant's initialization update. Fallback actions use it as newEndValue, and
        /// ResetToDefaultValue compares the current value against it.
        /// </summary>
        private JValue _cachedDefaultJValue;
        /// <summary>
        /// Advances only on unconstrained value changes, so it always holds the last accepted value
        /// that OnResetFromConstraint reverts to.
        /// </summary>
        private JValue _lastSignaledValue;
        /// <summary>
        /// Null until OnEvaluationFinished first runs. Until then GetLastValueAfterEvaluation
        /// returns the live current value.
        /// </summary>
        private JValue _lastValueAfterEvaluation;
        /// <summary>
        /// Duration of fallback resets: fallbackDuration when it is set, otherwise the value taken
        /// from the latest user or condition action data.
        /// </summary>
        private float _runtimeFallbackDuration;

        /// <summary>
        /// Needs _component, which FromInteractableComponent sets. IsLinked becomes true only after
        /// the component has the instance, an empty state and the controller, so RequestStateChange
        /// calls made during these callbacks are ignored.
        /// </summary>
        public void Link(ParameterController controller)
        {
            _component.SetInstance(this);
            _component.OnChangeStateRequest(ParameterStateChange.Empty());
            _component.OnLinkedToInstance(controller);
            IsLinked = true;
        }

        /// <summary>
        /// Once IsLinked is false, state requests are ignored and pause, continue and stop no
        /// longer reach the component.
        /// </summary>
        public void UnLink()
        {
            _component.OnBeforeUnlinkFromInstance();
            _component.ResetInstance();
            IsLinked = false;
        }

        public void Update()
        {
            if (!IsUpdateReady) return;

            UpdateParameterAction();
        }

        /// <summary>
        /// Each frame the action's time is advanced, the action is applied unless delayed or
        /// canceled, and then its lifecycle is checked, which may delete it. A canceled action
        /// therefore skips straight to the deletion path.
        /// </summary>
        private void UpdateParameterAction()
        {
            if (_actionToApply == null)
                return;

            UpdateActionTime();

            if (!_actionToApply.IsDelayed && !_actionToApply.IsCanceled)
                ApplyAction();

            UpdateActionLifeCycle();
        }

        /// <summary>
        /// UserAction is handed to the condition hook, so it is a ConditionAction and its case has
        /// to precede ConditionAction's.
        /// </summary>
        private void ApplyAction()
        {
            switch (_actionToApply)
            {
                case ScenarioAction scenarioAction:
                    OnScenarioStarting(scenarioAction);
                    break;

                case UserAction userAction:
                    OnUpdateFromCondition(userAction);
                    break;

                case ConditionAction conditionAction:
                    OnUpdateFromCondition(conditionAction);
                    break;

                case FallbackAction fallbackAction:
                    OnUpdateFromResetToDefaultValue(fallbackAction);
                    break;
            }
        }

        /// <summary>
        /// Time.deltaTime is scaled frame time, so delays and durations follow Unity's time scale.
        /// </summary>
        private void UpdateActionTime() => _actionToApply.Update(Time.deltaTime);

        private void UpdateActionLifeCycle()
        {
            switch (_actionToApply)
            {
                case ScenarioAction scenarioAction:
                    UpdateScenarioActionLifeCycle(scenarioAction);
                    break;

                case UserAction userAction:
                    UpdateConditionActionLifeCycle(userAction);
                    break;

                case ConditionAction conditionAction:
                    UpdateConditionActionLifeCycle(conditionAction);
                    break;

                case FallbackAction fallbackAction:
                    UpdateFallbackActionLifeCycle(fallbackAction);
                    break;
            }
        }

        /// <summary>
        /// Ignored while unlinked. The component receives the value with ControllerActorNumber as
        /// the actor.
        /// </summary>
        protected void RequestStateChange<T>(IParameterValue<T> newValue)
        {
            if (!IsLinked) return;

            var valueInfo = ParameterStateChange.Value(ControllerActorNumber, newValue);
            _component.OnChangeStateRequest(valueInfo);
        }

        /// <summary>
        /// The defaultValue entry of data.fields is cached as the fallback target, which also runs
        /// the subclass's default hook.
        /// </summary>
        public virtual void InitializeDefaultValuesForOperator(ParameterData data, ScenarioLoadContext context)
        {
            Controller = context.OperatorController;
            ControllerActorNumber = 1; // This value is hardcoded, as it should always be the Master client for Operator.

            var defaultValue = data.fields.Property(DEFAULT_VALUE_FIELD_NAME).Value as JValue;
            SetDefaultValue(defaultValue);
        }

        /// <summary>
        /// No default is cached here. A participant gets it later as an initialization update in
        /// OnValueUpdateReceivedForParticipant.
        /// </summary>
        public virtual void InitializeDefaultValuesForParticipant(int controllerActorNumber)
        {
            Controller = ParameterController.EXPLORE;
            ControllerActorNumber = controllerActorNumber;
        }

        public virtual void InitializeScenarioValuesForOperator(ScenarioActionData data)
        {
            SetDefaultValue(data.startValue);
        }

        public virtual void OnValueUpdateReceivedForOperator(ChangeInfo change)
        {
            Debug.Log($"[Parameter] Loading value update to [interactable:{change.interactableIdentifier}, parameter:{Title}, waarde: {change.value}].");
        }

        /// <summary>
        /// Only an initialization update of the default field seeds the cache. _lastSignaledValue
        /// gets its own JValue copy, so the two do not share one object.
        /// </summary>
        public virtual void OnValueUpdateReceivedForParticipant(ChangeInfo change)
        {
            if (change.changeType == ChangeType.INITIALIZATION_VALUE && change.fieldName == DEFAULT_VALUE_FIELD_NAME)
            {
                _cachedDefaultJValue = (JValue)change.value;
                _lastSignaledValue = new JValue(_cachedDefaultJValue);
            }
        }

        /// <summary>
        /// Signals the whole action data under the current-value field. SignalChange routes it
        /// according to whether SCENARIO_ACTION counts as a value change type.
        /// </summary>
        public virtual void OnScenarioStartForOperator(ScenarioActionData data)
        {
            SignalChange(CURRENT_VALUE_FIELD_NAME, ChangeType.SCENARIO_ACTION, data);
        }

        protected virtual void OnScenarioStarting(ScenarioAction action) { }

        /// <summary>
        /// User and other condition actions differ only in change type. The action data itself is
        /// the signalled value.
        /// </summary>
        public void SignalConditionActionLoad(ConditionActionData data, ActionLoadContext context)
        {
            var changeType = context.isUserAction ? ChangeType.USER_ACTION : ChangeType.OTHER_ACTION;
            var conditionValue = ConditionActionValue.Current(data, changeType, context.ownerActorNumber);
            SignalChange(conditionValue);
        }

        public void SignalFallbackActionLoad(FallbackActionData data, int ownerActorNumber)
        {
            var fallbackValue = FallbackActionValue.Current(data, ownerActorNumber);
            SignalChange(fallbackValue);
        }

        /// <summary>
        /// A user action replaces whatever is held, unless it equals a running user action, which
        /// keeps going untouched. Replaced actions go through their typed DeleteAction, so a
        /// replaced scenario action still commits its end value as the default. The component's
        /// constraint is cleared before the new action is stored.
        /// </summary>
        public void LoadUserAction(ConditionActionData actionData)
        {
            switch (_actionToApply)
            {
                case ScenarioAction:
                    DeleteAction((ScenarioAction)_actionToApply);
                    break;

                case UserAction userAction:
                    if (RelationUtility.AreConditionActionEqual(userAction.data, actionData))
                        return;

                    DeleteAction(userAction);
                    break;

                case ConditionAction:
                    DeleteAction((ConditionAction)_actionToApply);
                    break;

                case FallbackAction:
                    DeleteAction((FallbackAction)_actionToApply);
                    break;
            }

            Debug.Log($"[Parameter] Loading user action to [interactable:{actionData.interactableTitle}, parameter:{title}, value: {actionData.newEndValue}].");

            _component.ClearConstraint();

            var action = ParameterActionPool.Get<UserAction>();
            {
                action.data = actionData;
            }

            _actionToApply = action;

            // Example: with fallbackDuration unset, the duration comes from the action data. With
            // it set to 2, every later reset takes 2, whatever the action.
            _runtimeFallbackDuration = fallbackDuration.HasValue ? fallbackDuration.Value : actionData.GetRuntimeFallbackDuration();
        }

        /// <summary>
        /// A running user action blocks any condition action, and an equal condition action is
        /// ignored. A held scenario action is first finalized if it is still pending, then deleted,
        /// which commits its end value as the default.
        /// </summary>
        public void LoadConditionAction(ConditionActionData actionData, bool isLocal, int ownerActorNumber)
        {
            switch (_actionToApply)
            {
                case ScenarioAction scenarioAction:
                    FinalizeScenarioActionIfPossible(scenarioAction);
                    DeleteAction(scenarioAction);
                    break;

                case UserAction:
                    return;

                case ConditionAction conditionAction:
                    if (RelationUtility.AreConditionActionEqual(conditionAction.data, actionData))
                        return;

                    DeleteAction(conditionAction);
                    break;

                case FallbackAction:
                    DeleteAction((FallbackAction)_actionToApply);
                    break;
            }

            Debug.Log($"[Parameter] Loading condition action to [interactable:{actionData.interactableTitle}, parameter:{title}, waarde: {actionData.newEndValue}].");

            var action = ParameterActionPool.Get<ConditionAction>();
            {
                action.data = actionData;
                action.isLocal = isLocal;
                action.ownerActorNumber = ownerActorNumber;
            }

            _actionToApply = action;

            _runtimeFallbackDuration = fallbackDuration.HasValue ? fallbackDuration.Value : actionData.GetRuntimeFallbackDuration();
        }

        /// <summary>
        /// Assigns the slot without checking what it holds, and leaves _runtimeFallbackDuration
        /// unchanged.
        /// </summary>
        public void LoadScenarioAction(ScenarioActionData actionData, SynchronizationInfo? synchronizationInfo = null)
        {
            var action = ParameterActionPool.Get<ScenarioAction>();
            {
                action.data = actionData;
                action.synchronizationInfo = synchronizationInfo;
            }

            _actionToApply = action;

            Debug.Log($"[Parameter] Starting {title} with scenario value {actionData.endValue}.");
        }

        /// <summary>
        /// Only a user action or a different fallback action is deleted first, and an equal
        /// fallback action is kept. The fallback is owned by this instance's controller actor.
        /// </summary>
        public void LoadFallbackAction(FallbackActionData actionData)
        {
            switch (_actionToApply)
            {
                case UserAction userAction:
                    DeleteAction(userAction);
                    break;

                case FallbackAction fallbackAction:
                    if (RelationUtility.AreFallbackActionEqual(fallbackAction.data, actionData))
                        return;

                    DeleteAction(fallbackAction);
                    break;
            }

            var action = ParameterActionPool.Get<FallbackAction>();
            {
                action.data = actionData;
                action.ownerActionNumber = ControllerActorNumber;
            }

            _actionToApply = action;

            Debug.Log($"[Parameter] Resetting {title} with {actionData}.");
        }

        /// <summary>
        /// Only value change types become the new cached default. Any other type is logged and
        /// ignored.
        /// </summary>
        public virtual void LoadValue(JValue value, ChangeType type)
        {
            if (!ParameterUtility.IsValueChangeType(type))
            {
                Debug.LogWarning($"Loading value of type {type} that is not a value change type.");
                return;
            }

            SetDefaultValue(value);
        }

        /// <summary>
        /// Only a running user action can be canceled. For increase- or decrease-based progress any
        /// request matches, otherwise the data must be equal. The action is only flagged here: the
        /// next lifecycle check deletes it and ResetFromCancellation follows.
        /// </summary>
        public void CancelValueUpdate(ConditionActionData actionData)
        {
            if (_actionToApply is not UserAction userAction)
                return;

            if (!ScenarioUtility.IsIncreaseOrDecreaseBasedProgress((ParameterProgressType)userAction.data.progressType) && !RelationUtility.AreConditionActionEqual(actionData, userAction.data))
                return;

            userAction.Cancel();
        }

        /// <summary>
        /// A finished scenario action's end value becomes the default that later fallbacks return
        /// to.
        /// </summary>
        protected virtual void OnScenarioActionFinished(ScenarioAction action) => SetDefaultValue(action.data.endValue);

        protected virtual void OnConditionActionFinished(ConditionAction action) { }

        protected virtual void OnFallbackActionFinished(FallbackAction action) { }

        /// <summary>
        /// While paused, Update returns early, so action time, delays and durations do not advance.
        /// </summary>
        public void PauseValueUpdate()
        {
            if (IsLinked)
                _component.OnPause();

            IsPaused = true;
        }

        public void ContinueValueUpdate()
        {
            if (IsLinked)
                _component.OnContinue();

            IsPaused = false;
        }

        /// <summary>
        /// Clears the held action without running its finish hooks. Update stays inert until
        /// OnReInitialize.
        /// </summary>
        public void StopValueUpdate()
        {
            if (IsLinked)
                _component.OnStop();

            _actionToApply = null;
            IsStopped = true;
        }

        /// <summary>
        /// Does nothing without a controller. Value change types go through constraint handling,
        /// and every other type is raised directly.
        /// </summary>
        protected void SignalChange(string fieldName, ChangeType type, object value)
        {
            if (Controller == ParameterController.NONE)
                return;

            if (ParameterUtility.IsValueChangeType(type))
                HandleValueChange(fieldName, type, value);
            else
                RaiseChangeEvent(fieldName, type, value);
        }

        protected void SignalChange<T>(IParameterValue<T> value)
        {
            if (Controller == ParameterController.NONE)
                return;

            if (ParameterUtility.IsValueChangeType(value.type))
                HandleValueChange(value);
            else
                RaiseChangeEvent(value);
        }

        /// <summary>
        /// Example: the last accepted value is true and a constrained USER_VALUE false arrives. The
        /// subclass reverts to true, the event still carries false, and _lastSignaledValue stays
        /// true.
        /// </summary>
        private void HandleValueChange<T>(IParameterValue<T> value)
        {
            IsConstrained = IsConstrainedByChange(value.type);

            if (IsConstrained)
            {
                OnResetFromConstraint(_lastSignaledValue);
                RaiseChangeEvent(value);
            }
            else
            {
                _component.UpdateConstraint();
                RaiseChangeEvent(value);
                JValueUtility.SetValue(ref _lastSignaledValue, value.value);
            }
        }

        private void HandleValueChange(string fieldName, ChangeType type, object value)
        {
            IsConstrained = IsConstrainedByChange(type);

            if (IsConstrained)
            {
                OnResetFromConstraint(_lastSignaledValue);
                RaiseChangeEvent(fieldName, type, value);
            }
            else
            {
                _component.UpdateConstraint();
                RaiseChangeEvent(fieldName, type, value);
                JValueUtility.SetValue(ref _lastSignaledValue, value);
            }
        }

        /// <summary>
        /// Value changes are wrapped in a JValue and action changes are serialized with
        /// JObject.FromObject. Any other type logs an error and raises nothing. Only this overload
        /// writes ownerActorNumber.
        /// </summary>
        private void RaiseChangeEvent<T>(IParameterValue<T> value)
        {
            _change.RemoveAll();
            _change["ownerActorNumber"] = value.ownerActorNumber;
            _change["parameterTitle"] = title;
            _change["fieldName"] = value.fieldName;

            var changeType = value.type;
            _change["changeType"] = (int)changeType;

            var fieldValue = value.value;
            if (ParameterUtility.IsValueChangeType(changeType))
                _change["value"] = new JValue(fieldValue);
            else if (ParameterUtility.IsActionChangeType(changeType))
                _change["value"] = JObject.FromObject(fieldValue);
            else
            {
                Debug.LogError($"[Parameter] Invalid change type {changeType} for parameter {title}.");
                return;
            }

            Changed?.Invoke(_change);
        }

        /// <summary>
        /// Local guide, local explore and initialization values bypass the component's constraint.
        /// Every other type is checked against it.
        /// </summary>
        private bool IsConstrainedByChange(ChangeType type)
        {
            if (type == ChangeType.LOCAL_GUIDE_VALUE || type == ChangeType.LOCAL_EXPLORE_VALUE || type == ChangeType.INITIALIZATION_VALUE)
                return false;

            return _component.EvaluateConstraint();
        }

        /// <summary>
        /// Same payload as the typed overload but without an ownerActorNumber key.
        /// </summary>
        private void RaiseChangeEvent(string fieldName, ChangeType type, object value)
        {
            _change.RemoveAll();
            _change["parameterTitle"] = title;
            _change["fieldName"] = fieldName;

            _change["changeType"] = (int)type;
            if (ParameterUtility.IsValueChangeType(type))
                _change["value"] = new JValue(value);
            else if (ParameterUtility.IsActionChangeType(type))
                _change["value"] = JObject.FromObject(value);
            else
            {
                Debug.LogError($"[Parameter] Invalid change type {type} for parameter {title}.");
                return;
            }

            Changed?.Invoke(_change);
        }

        /// <summary>
        /// Reuses _change, so it replaces any content a Changed subscriber might still be holding.
        /// </summary>
        protected void SignalCanceledValueChange(object value)
        {
            _change.RemoveAll();
            _change["parameterTitle"] = title;
            _change["fieldValue"] = new JValue(value);

            CanceledValueChange?.Invoke(_change);
        }

        protected virtual void OnUpdateFromCondition(ConditionAction action) { }

        /// <summary>
        /// Does nothing while any action is held or when the current value already equals the
        /// cached default. Otherwise it signals a fallback to the default, then loads it over
        /// _runtimeFallbackDuration.
        /// </summary>
        public void ResetToDefaultValue()
        {
            if (_actionToApply is not null)
                return;

            var currentJValue = GetCurrentJValue();
            if (JValueUtility.CompareValues(currentJValue, _cachedDefaultJValue, ComparisonOperator.EQUALS))
                return;

            var fallbackActionData = new FallbackActionData
            {
                duration = _runtimeFallbackDuration,
                newEndValue = _cachedDefaultJValue
            };

            SignalFallbackActionLoad(fallbackActionData, ControllerActorNumber);
            LoadFallbackAction(fallbackActionData);
        }

        /// <summary>
        /// Reached only from deleting a canceled condition or user action, after the slot has been
        /// cleared. Guide-player and explore controllers return to the cached default, and any
        /// other controller not listed leaves the value as it is.
        /// </summary>
        private void ResetFromCancellation(ConditionActionData actionData)
        {
            switch (Controller)
            {
                case ParameterController.GUIDE:
                    DeleteCurrentAction();
                    break;

                case ParameterController.GUIDE_PLAYER:
                    ResetToDefaultBehaviour();
                    break;

                case ParameterController.EXPLORE:
                    ResetToDefaultBehaviour();
                    break;
            }

            // If the action updated the default behaviour, UpdateConditionActionLifeCycle has
            // already copied the current value into the default. The fallback then targets that
            // value with duration 0.
            void ResetToDefaultBehaviour()
            {
                var fallbackActionData = new FallbackActionData
                {
                    duration = actionData.updatesDefaultBehaviour ? 0 : _runtimeFallbackDuration,
                    newEndValue = _cachedDefaultJValue
                };

                SignalFallbackActionLoad(fallbackActionData, ControllerActorNumber);
                LoadFallbackAction(fallbackActionData);
            }
        }

        /// <summary>
        /// Goes through the typed DeleteAction, so the matching finish hook runs and the action
        /// goes back to the pool.
        /// </summary>
        public void DeleteCurrentAction()
        {
            if (_actionToApply == null) return;

            switch (_actionToApply)
            {
                case ScenarioAction:
                    DeleteAction((ScenarioAction)_actionToApply);
                    break;

                case UserAction:
                    DeleteAction((UserAction)_actionToApply);
                    break;

                case ConditionAction:
                    DeleteAction((ConditionAction)_actionToApply);
                    break;

                case FallbackAction:
                    DeleteAction((FallbackAction)_actionToApply);
                    break;
            }
        }

        /// <summary>
        /// Clears pause and stop so Update runs again. No action is reloaded.
        /// </summary>
        public void OnReInitialize()
        {
            IsPaused = false;
            IsStopped = false;
            _component.OnReInitialize();
        }

        protected virtual void OnUpdateDefaultBehaviourForOperator(JValue newValue) { }

        protected virtual void OnUpdateFromResetToDefaultValue(FallbackAction action) { }

        protected virtual void OnResetFromConstraint(JValue previousValue) { }

        public virtual void AddFieldsToJson(JObject json)
        {
            json[CONFIGURABLE_FIELD_NAME] = true;
        }

        /// <summary>
        /// Stores the current raw value as the snapshot returned by GetLastValueAfterEvaluation.
        /// </summary>
        public void OnEvaluationFinished()
        {
            var currentValue = GetCurrentJValue().Value;
            JValueUtility.SetValue(ref _lastValueAfterEvaluation, currentValue);
        }

        public JValue GetLastValueAfterEvaluation()
        {
            return _lastValueAfterEvaluation ?? GetCurrentJValue();
        }

        /// <summary>
        /// A non-delayed action has already been applied by Update, so only a still-delayed one is
        /// applied here, jumping to its end value. A delayed action with a non-zero duration that
        /// already reports finished is skipped.
        /// </summary>
        private void FinalizeScenarioActionIfPossible(ScenarioAction scenarioAction)
        {
            if (!scenarioAction.IsDelayed)
                return;

            if (scenarioAction.data.duration != 0 && scenarioAction.IsFinished)
                return;

            Debug.Log($"[Parameter] Finalizing scenario action for {title}.");
            OnScenarioStarting(scenarioAction);
        }

        /// <summary>
        /// A delayed action is kept. A finished one goes through DeleteAction, which commits its
        /// end value as the default.
        /// </summary>
        private void UpdateScenarioActionLifeCycle(ScenarioAction scenarioAction)
        {
            if (scenarioAction.IsDelayed)
                return;

            if (scenarioAction.IsFinished)
                DeleteAction(scenarioAction);
        }

        /// <summary>
        /// Also handles user actions. A canceled or finished action is deleted, and with
        /// updatesDefaultBehaviour the current value becomes the default first.
        /// </summary>
        private void UpdateConditionActionLifeCycle(ConditionAction conditionAction)
        {
            if (conditionAction.IsDelayed)
                return;

            if (!conditionAction.IsCanceled && !conditionAction.IsFinished)
                return;

            if (conditionAction.data.updatesDefaultBehaviour)
            {
                var currentValue = GetCurrentJValue();
                SetDefaultValue(currentValue);
            }

            DeleteAction(conditionAction);
        }

        private void UpdateFallbackActionLifeCycle(FallbackAction fallbackAction)
        {
            if (fallbackAction.IsDelayed)
                return;

            if (!fallbackAction.IsFinished)
                return;

            DeleteAction(fallbackAction);
        }

        /// <summary>
        /// The finish hook runs before the slot is cleared and the action is released, so the hook
        /// can still read the action's data.
        /// </summary>
        private void DeleteAction(ScenarioAction scenarioAction)
        {
            Debug.Log($"[Parameter] {title} finished applying scenario value {scenarioAction.data.endValue}.");

            OnScenarioActionFinished(scenarioAction);

            _actionToApply = null;
            ParameterActionPool.Release(scenarioAction);
        }

        /// <summary>
        /// The slot is cleared before ResetFromCancellation because that can load a fallback into
        /// it. Release comes last because the reset still reads the action's data.
        /// </summary>
        private void DeleteAction(ConditionAction conditionAction)
        {
            Debug.Log($"[Parameter] {title} finished applying request for value {conditionAction.data.newEndValue}.");

            OnConditionActionFinished(conditionAction);

            _actionToApply = null;

            if (conditionAction.IsCanceled)
                ResetFromCancellation(conditionAction.data);

            ParameterActionPool.Release(conditionAction);
        }

        /// <summary>
        /// The fallback's target becomes the cached default before the finish hook runs.
        /// </summary>
        private void DeleteAction(FallbackAction fallbackAction)
        {
            Debug.Log($"[Parameter] {title} finished resetting to default value {fallbackAction.data.newEndValue}.");
            
            SetDefaultValue(fallbackAction.data.newEndValue);

            OnFallbackActionFinished(fallbackAction);

            _actionToApply = null;
            
            ParameterActionPool.Release(fallbackAction);
        }

        /// <summary>
        /// Caches the raw value, then lets the subclass mirror it. BooleanInstance, for example,
        /// sets its defaultValue field.
        /// </summary>
        private void SetDefaultValue(JValue newDefaultValue)
        {
            JValueUtility.SetValue(ref _cachedDefaultJValue, newDefaultValue.Value);
            OnUpdateDefaultBehaviourForOperator(_cachedDefaultJValue);
        }

        /// <summary>
        /// Null components log an error and are skipped, so the list can be shorter than
        /// ParameterComponents. Each entry is a clone bound to its component and left unlinked
        /// until Link.
        /// </summary>
        public static List<ParameterInstance> FromInteractableComponent(InteractableComponent component)
        {
            var componentParameters = component.ParameterComponents;
            var parameters = new List<ParameterInstance>(componentParameters.Length);
            foreach (var parameterComponent in componentParameters)
            {
                if (parameterComponent == null)
                {
                    Debug.LogError($"Missing parameter component on interactable {component.name}.", component);
                    continue;
                }
                
                var instance = parameterComponent.GetBaseInstance().Clone();
                {
                    instance._component = parameterComponent;
                    instance.IsLinked = false;
                }
            
                parameters.Add(instance);
            }
            
            return parameters;
        }

        /// <summary>
        /// Read for default comparison in ResetToDefaultValue, for evaluation snapshots, and by
        /// UpdateConditionActionLifeCycle when an action updates the default.
        /// </summary>
        public abstract JValue GetCurrentJValue();
        public abstract JValue GetCreateJValue(string fieldName);
        public abstract ParameterInstance Clone();
    }
}
