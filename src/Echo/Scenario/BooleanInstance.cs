/*
 * Stores a boolean parameter's default and current values at runtime. It turns each source of
 * change into a BooleanValue and passes it through SetValue: operator initialization, scenario
 * start and scenario actions, condition and user actions, fallback resets, loaded values, network
 * updates and constraint resets. SetValue writes currentValue, asks the linked component for a
 * state change, and can signal the change through the base class. Values that arrive as JValue are
 * converted with JValueUtility.TryGetValue. A failed conversion logs a warning and leaves the
 * state as it was.
 */
using System;
using Echo.Shared;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Echo.Scenario
{
    [Serializable]
    public class BooleanInstance : ParameterInstance
    {
        [Header("Create Values")]
        public bool defaultValue;

        [Header("Explore Values")]
        public bool currentValue;

        /// <summary>
        /// Passing false skips SignalChange, so the base class neither evaluates constraints nor
        /// raises Changed for this value. Participant current-value updates and constraint resets
        /// use false.
        /// </summary>
        public void SetValue(BooleanValue value, bool signalChange = true)
        {
            var typedValue = (IParameterValue<bool>)value;
            currentValue = typedValue.value;

            RequestStateChange(typedValue);
            
            if (signalChange) SignalChange(typedValue);
        }

        /// <summary>
        /// The base call sets the controller and caches the default. The default is then signalled,
        /// and the same value is applied as the current value with INITIALIZATION_VALUE, which
        /// IsConstrainedByChange never treats as constrained, under actor 1.
        /// </summary>
        public override void InitializeDefaultValuesForOperator(ParameterData data, ScenarioLoadContext context)
        {
            base.InitializeDefaultValuesForOperator(data, context);

            defaultValue = ParameterUtility.GetFieldValue<bool>(data, DEFAULT_VALUE_FIELD_NAME);
            SignalChange(BooleanValue.Default(defaultValue));
            SetValue(BooleanValue.Current(defaultValue, ChangeType.INITIALIZATION_VALUE, 1), true);
        }
        
        /// <summary>
        /// The scenario's start value becomes both the default and the current value. The base call
        /// has already cached it as the JValue target for fallback resets.
        /// </summary>
        public override void InitializeScenarioValuesForOperator(ScenarioActionData data)
        {
            base.InitializeScenarioValuesForOperator(data);

            var startValue = ParameterUtility.GetStartValue<bool>(data);
            defaultValue = startValue;
            var startValueState = BooleanValue.Current(startValue, ChangeType.INITIALIZATION_VALUE, 1);
            SetValue(startValueState, true);
        }
        
        /// <summary>
        /// After the base class has signalled the scenario action, this re-signals the unchanged
        /// current value as a SCENARIO_VALUE.
        /// </summary>
        public override void OnScenarioStartForOperator(ScenarioActionData data)
        {
            base.OnScenarioStartForOperator(data);

            var currentValueState = BooleanValue.Current(currentValue, ChangeType.SCENARIO_VALUE, 1);
            SignalChange(currentValueState);
        }

        /// <summary>
        /// Called for an undelayed, uncanceled scenario action, and when a delayed one is
        /// finalized. A boolean has no in-between states, so the end value is applied at once.
        /// </summary>
        protected override void OnScenarioStarting(ScenarioAction action)
        {
            base.OnScenarioStarting(action);

            var newValue = ParameterUtility.GetEndValue<bool>(action.data);
            var scenarioState = BooleanValue.Current(newValue, ChangeType.SCENARIO_VALUE, 1);
            SetValue(scenarioState, true);
        }

        /// <summary>
        /// User actions also arrive here. Local actions are tagged LOCAL_GUIDE_VALUE, which skips
        /// constraint evaluation. All others are USER_VALUE, which the component's constraint can
        /// reject.
        /// </summary>
        protected override void OnUpdateFromCondition(ConditionAction action)
        {
            base.OnUpdateFromCondition(action);

            var newValue = ParameterUtility.GetNewEndValue<bool>(action.data);
            var changeType = action.isLocal ? ChangeType.LOCAL_GUIDE_VALUE : ChangeType.USER_VALUE;
            var conditionValue = BooleanValue.Current(newValue, changeType, action.ownerActorNumber);
            SetValue(conditionValue, true);
        }

        /// <summary>
        /// On the operator, every update is applied and signalled, whatever its field name.
        /// </summary>
        public override void OnValueUpdateReceivedForOperator(ChangeInfo change)
        {
            base.OnValueUpdateReceivedForOperator(change);

            if (!JValueUtility.TryGetValue(change.value, out bool newValue))
            {
                Debug.LogWarning($"Failed to get new value for {title} on value update received.");
                return;
            }
            
            var updateValue = BooleanValue.Current(newValue, change.changeType, change.ownerActorNumber);
            SetValue(updateValue, true);
        }

        /// <summary>
        /// Only the default and current fields are handled, and any other field name is ignored. A
        /// current-value update is applied without signalling it again.
        /// </summary>
        public override void OnValueUpdateReceivedForParticipant(ChangeInfo change)
        {
            base.OnValueUpdateReceivedForParticipant(change);

            if (!JValueUtility.TryGetValue(change.value, out bool newValue))
            {
                Debug.LogWarning($"Failed to get new value for {title} on value update received.");
                return;
            }

            switch (change.fieldName)
            {
                case DEFAULT_VALUE_FIELD_NAME:
                    defaultValue = newValue;
                    break;

                case CURRENT_VALUE_FIELD_NAME:
                    var updateValue = BooleanValue.Current(newValue, change.changeType, change.ownerActorNumber);
                    SetValue(updateValue, false);
                    break;
            }
        }

        /// <summary>
        /// Writes the default and the boolean data type on top of the base's configurable flag.
        /// </summary>
        public override void AddFieldsToJson(JObject json)
        {
            base.AddFieldsToJson(json);
            json[DEFAULT_VALUE_FIELD_NAME] = defaultValue;
            json[DATA_TYPE_FIELD_NAME] = (int)ParameterDataType.BOOLEAN;
        }

        /// <summary>
        /// Runs from the base SetDefaultValue whenever the cached default changes, which keeps the
        /// defaultValue field in step. For example, a finished condition action with
        /// updatesDefaultBehaviour copies currentValue into it.
        /// </summary>
        protected override void OnUpdateDefaultBehaviourForOperator(JValue newValue)
        {
            base.OnUpdateDefaultBehaviourForOperator(newValue);

            if (!JValueUtility.TryGetValue(newValue, out bool boolValue))
            {
                Debug.LogWarning($"Failed to get new value for {title} on updating default behaviour.");
                return;
            }
            
            defaultValue = boolValue;
        }

        /// <summary>
        /// The fallback's new end value is applied in one step as a SCENARIO_VALUE, owned by the
        /// actor stored on the action.
        /// </summary>
        protected override void OnUpdateFromResetToDefaultValue(FallbackAction action)
        {
            base.OnUpdateFromResetToDefaultValue(action);

            var newValue = ParameterUtility.GetNewEndValue<bool>(action.data);
            var scenarioState = BooleanValue.Current(newValue, ChangeType.SCENARIO_VALUE, action.ownerActionNumber);
            SetValue(scenarioState, true);
        }

        /// <summary>
        /// The value is applied with the given change type and the controller's actor number. The
        /// base call caches it as the default when the type is a value change type.
        /// </summary>
        public override void LoadValue(JValue value, ChangeType type)
        {
            base.LoadValue(value, type);
            
            if (!JValueUtility.TryGetValue(value, out bool stateValue))
            {
                Debug.LogWarning($"Failed to load local value for {title}");
                return;
            }
            
            var localState = BooleanValue.Current(stateValue, type, ControllerActorNumber);
            SetValue(localState, true);
        }

        /// <summary>
        /// Restores the last value that the base class signalled without a constraint. signalChange
        /// is false, so the restore does not go through constraint handling again.
        /// </summary>
        protected override void OnResetFromConstraint(JValue previousValue)
        {
            base.OnResetFromConstraint(previousValue);

            if (!JValueUtility.TryGetValue(previousValue, out bool previousBoolValue))
            {
                Debug.LogWarning($"Failed to get previous value for {title} on reset from constraint.");
                return;
            }

            var newValue = BooleanValue.Current(previousBoolValue, ChangeType.USER_VALUE, ControllerActorNumber);
            SetValue(newValue, false);
        }
        
        /// <summary>
        /// Only the default field has a create-time value. Any other field name yields null.
        /// </summary>
        public override JValue GetCreateJValue(string fieldName)
        {
            if (fieldName == DEFAULT_VALUE_FIELD_NAME)
                return new JValue(defaultValue);

            return null;
        }

        public override JValue GetCurrentJValue() => new(currentValue);

        /// <summary>
        /// Copies only these four fields. The clone has no component, controller or action until
        /// FromInteractableComponent and the initialize methods set them.
        /// </summary>
        public override ParameterInstance Clone() => new BooleanInstance
        {
            title = title,
            fallbackDuration = fallbackDuration,
            defaultValue = defaultValue,
            currentValue = currentValue
        };
    }
}
