/*
 * Holds a string parameter for a physical handle whose value is a state name, with "AtMin" as the
 * inspector default. Condition and fallback actions set the end value in one step, and there is no
 * scenario-starting override. Every current-value change goes through SetValue, which ignores a
 * repeat of the value already held unless the change is tagged SCENARIO_VALUE. Loading local
 * values and resetting from a constraint only log errors.
 */
using System;
using Echo.Shared;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Echo.Scenario
{
    [Serializable]
    public class PhysicalHandleInstance : ParameterInstance
    {
        [Header("Create Values")]
        public string defaultValue = "AtMin";
        [Header("Explore Values")]
        public string currentValue;

        /// <summary>
        /// Returns early on an unchanged value unless the change is tagged SCENARIO_VALUE. In that
        /// case no state change is requested and nothing is signalled.
        /// </summary>
        public void SetValue(StringValue value, bool signalChange)
        {
            var info = value as IParameterValue<string>;
            if (info.value == currentValue && value.type != ChangeType.SCENARIO_VALUE) return;
            currentValue = info.value;
            RequestStateChange(info);
            if (signalChange) SignalChange(info);
        }

        public override void InitializeDefaultValuesForOperator(ParameterData data, ScenarioLoadContext context)
        {
            base.InitializeDefaultValuesForOperator(data, context);
            
            defaultValue = ParameterUtility.GetFieldValue<string>(data, DEFAULT_VALUE_FIELD_NAME);
            // Sets the current value directly, not through SetValue, so it is only signalled and
            // no state change is requested.
            currentValue = defaultValue;
            
            SignalChange(StringValue.Default(defaultValue));
            SignalChange(StringValue.Current(currentValue, ChangeType.INITIALIZATION_VALUE));
        }
        
        public override void InitializeScenarioValuesForOperator(ScenarioActionData data)
        {
            base.InitializeScenarioValuesForOperator(data);
            
            var startValue = ParameterUtility.GetStartValue<string>(data);
            
            // The scenario's start value also replaces the default before being applied as the
            // current value.
            defaultValue = startValue;
            
            var value = StringValue.Current(startValue, ChangeType.INITIALIZATION_VALUE);
            SetValue(value, true);
        }

        public override void OnScenarioStartForOperator(ScenarioActionData data)
        {
            base.OnScenarioStartForOperator(data);

            // Re-signals the value already held, tagged SCENARIO_VALUE, without requesting a state
            // change.
            var value = StringValue.Current(currentValue, ChangeType.SCENARIO_VALUE);
            SignalChange(value);
        }

        protected override void OnUpdateFromCondition(ConditionAction action)
        {
            base.OnUpdateFromCondition(action);

            var endValue = ParameterUtility.GetNewEndValue<string>(action.data);
            // A local condition is tagged LOCAL_VALUE and any other INTERPOLATION_VALUE, even
            // though no interpolation takes place.
            var changeType = action.isLocal ? ChangeType.LOCAL_VALUE : ChangeType.INTERPOLATION_VALUE;

            var value = StringValue.Current(endValue, changeType, action.ownerActorNumber);
            SetValue(value, true);
        }

        /// <summary>
        /// On the operator side, a received value is applied and signalled again regardless of the
        /// field name in the change.
        /// </summary>
        public override void OnValueUpdateReceivedForOperator(ChangeInfo change)
        {
            base.OnValueUpdateReceivedForOperator(change);

            if (!change.value.TryGetValue<string>(out var newValue))
            {
                Debug.LogWarning($"Failed to get new value for {title} on value update received.");
                return;
            }
            
            var value = StringValue.Current(newValue, change.changeType, change.ownerActorNumber);
            SetValue(value, true);
        }

        public override void OnValueUpdateReceivedForParticipant(ChangeInfo change)
        {
            base.OnValueUpdateReceivedForParticipant(change);

            if (!change.value.TryGetValue<string>(out var newValue))
            {
                Debug.LogWarning($"Failed to get new value for {title} on value update received.");
                return;
            }

            // On the participant side, the named field is updated without signalling, and other
            // names are ignored.
            switch (change.fieldName)
            {
                case DEFAULT_VALUE_FIELD_NAME:
                    defaultValue = newValue;
                    break;
                case CURRENT_VALUE_FIELD_NAME:
                    var value = StringValue.Current(newValue, change.changeType, change.ownerActorNumber);
                    SetValue(value, false);
                    // Requests the state change again after SetValue. A state change is therefore
                    // requested even when SetValue returned early for an unchanged value.
                    RequestStateChange(value);
                    break;
            }
        }

        /// <summary>
        /// Writes only the default and a fixed data type tag of 3.
        /// </summary>
        public override void AddFieldsToJson(JObject json)
        {
            base.AddFieldsToJson(json);
            json[DEFAULT_VALUE_FIELD_NAME] = defaultValue;
            json[DATA_TYPE_FIELD_NAME] = 3;
        }

        protected override void OnUpdateDefaultBehaviourForOperator(JValue newValue)
        {
            base.OnUpdateDefaultBehaviourForOperator(newValue);

            if (!newValue.TryGetValue<string>(out var value))
            {
                Debug.LogWarning($"Failed to get new value for {title} on updating default behaviour.");
                return;
            }

            defaultValue = value;
        }

        protected override void OnUpdateFromResetToDefaultValue(FallbackAction action)
        {
            base.OnUpdateFromResetToDefaultValue(action);

            var endValue = ParameterUtility.GetNewEndValue<string>(action.data);
            
            // The fallback end value is tagged SCENARIO_VALUE, so SetValue applies it even if the
            // handle already holds it.
            var value = StringValue.Current(endValue, ChangeType.SCENARIO_VALUE, action.ownerActionNumber);
            SetValue(value, true);
        }

        public override void LoadValue(JValue value, ChangeType type)
        {
            base.LoadValue(value, type);
            // Only logs after the base call; the current value is not touched.
            Debug.LogError("Loading local values is not supported for physical handle parameters.");
        }

        protected override void OnResetFromConstraint(JValue previousValue)
        {
            base.OnResetFromConstraint(previousValue);
            Debug.LogError("Resetting from constraint is not supported for physical handle parameters.");
        }

        public override JValue GetCurrentJValue()
        {
            return new JValue(currentValue);
        }

        /// <summary>
        /// Only the default field has a create value; every other name gives null.
        /// </summary>
        public override JValue GetCreateJValue(string fieldName)
        {
            if (fieldName == DEFAULT_VALUE_FIELD_NAME)
            {
                return new JValue(defaultValue);
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Copies title, fallbackDuration, the default and the current value.
        /// </summary>
        public override ParameterInstance Clone()
        {
            return new PhysicalHandleInstance
            {
                title = title,
                fallbackDuration = fallbackDuration,
                defaultValue = defaultValue,
                currentValue = currentValue
            };
        }
        
    }
}
