/*
 * Holds a float parameter for a physical rotary knob, with default, min, max and current values.
 * Operator-side initialization reads and signals only the default, so min and max keep their
 * inspector values unless a participant update replaces them. Condition and fallback actions set
 * their end value in one step. SetValue applies every value without comparing it to the current
 * one. Loading local values and resetting from a constraint only log errors.
 */
using System;
using Echo.Shared;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Echo.Scenario
{
    [Serializable]
    public class PhysicalRotaryKnobInstance : ParameterInstance
    {
        [Header("Create Values")]
        public float defaultValue;
        [Tooltip("The minimum value that can be used for this parameter in Create. Should match the min value of the rotary knob if it is set to smooth.")]
        public float minValue;
        [Tooltip("The maximum value that can be used for this parameter in Create. Should match the max value of the rotary knob if it is set to smooth.")]
        public float maxValue = 1f;
        
        [Header("Explore Values")]
        public float currentValue;

        /// <summary>
        /// Writes currentValue and requests a state change even when the value is unchanged.
        /// SignalChange runs only when signalChange is true.
        /// </summary>
        public void SetValue(FloatValue value, bool signalChange)
        {
            var info = value as IParameterValue<float>;
            currentValue = info.value;
            RequestStateChange(info);
            if (signalChange) SignalChange(info);
        }

        public override void InitializeDefaultValuesForOperator(ParameterData data, ScenarioLoadContext context)
        {
            base.InitializeDefaultValuesForOperator(data, context);
            
            defaultValue = ParameterUtility.GetFieldValue<float>(data, DEFAULT_VALUE_FIELD_NAME);
            // Sets the current value directly, not through SetValue, so it is only signalled and
            // no state change is requested.
            currentValue = defaultValue;
            
            SignalChange(FloatValue.Default(defaultValue));
            SignalChange(FloatValue.Current(currentValue, ChangeType.INITIALIZATION_VALUE));
        }
        
        public override void InitializeScenarioValuesForOperator(ScenarioActionData data)
        {
            base.InitializeScenarioValuesForOperator(data);
            
            // Only the current value takes the start value; defaultValue keeps what was read from
            // ParameterData.
            var startValue = ParameterUtility.GetStartValue<float>(data);

            var value = FloatValue.Current(startValue, ChangeType.INITIALIZATION_VALUE);
            SetValue(value, true);
        }

        public override void OnScenarioStartForOperator(ScenarioActionData data)
        {
            base.OnScenarioStartForOperator(data);

            // Re-signals the value already held, tagged SCENARIO_VALUE, without requesting a state
            // change.
            var value = FloatValue.Current(currentValue, ChangeType.SCENARIO_VALUE);
            SignalChange(value);
        }

        protected override void OnUpdateFromCondition(ConditionAction action)
        {
            base.OnUpdateFromCondition(action);

            var endValue = ParameterUtility.GetNewEndValue<float>(action.data);
            // A local condition is tagged LOCAL_VALUE and any other INTERPOLATION_VALUE, though
            // the end value is applied in one step.
            var changeType = action.isLocal ? ChangeType.LOCAL_VALUE : ChangeType.INTERPOLATION_VALUE;

            var value = FloatValue.Current(endValue, changeType, action.ownerActorNumber);
            SetValue(value, true);
        }

        /// <summary>
        /// On the operator side, a received float is applied and signalled again regardless of the
        /// field name in the change.
        /// </summary>
        public override void OnValueUpdateReceivedForOperator(ChangeInfo change)
        {
            base.OnValueUpdateReceivedForOperator(change);

            // A value that cannot be read as a float is logged and dropped.
            if (!change.value.TryGetValue<float>(out var newValue))
            {
                Debug.LogWarning($"Failed to get new value for {title} on value update received.");
                return;
            }
            
            var value = FloatValue.Current(newValue, change.changeType, change.ownerActorNumber);
            SetValue(value, true);
        }

        public override void OnValueUpdateReceivedForParticipant(ChangeInfo change)
        {
            base.OnValueUpdateReceivedForParticipant(change);

            if (!change.value.TryGetValue<float>(out var newValue))
            {
                Debug.LogWarning($"Failed to get new value for {title} on value update received.");
                return;
            }

            // On the participant side, the named field is updated; the current value goes through
            // SetValue without signalling, and unknown names are ignored.
            switch (change.fieldName)
            {
                case DEFAULT_VALUE_FIELD_NAME:
                    defaultValue = newValue;
                    break;
                case MIN_VALUE_FIELD_NAME:
                    minValue = newValue;
                    break;
                case MAX_VALUE_FIELD_NAME:
                    maxValue = newValue;
                    break;
                case CURRENT_VALUE_FIELD_NAME:
                    var value = FloatValue.Current(newValue, change.changeType, change.ownerActorNumber);
                    SetValue(value, false);
                    break;
            }
        }

        /// <summary>
        /// Writes default, min and max with a fixed data type tag of 0; the current value comes
        /// from GetCurrentJValue.
        /// </summary>
        public override void AddFieldsToJson(JObject json)
        {
            base.AddFieldsToJson(json);
            json[DEFAULT_VALUE_FIELD_NAME] = defaultValue;
            json[MIN_VALUE_FIELD_NAME] = minValue;
            json[MAX_VALUE_FIELD_NAME] = maxValue;
            json[DATA_TYPE_FIELD_NAME] = 0;
        }

        protected override void OnUpdateDefaultBehaviourForOperator(JValue newValue)
        {
            base.OnUpdateDefaultBehaviourForOperator(newValue);

            if (!newValue.TryGetValue<float>(out var value))
            {
                Debug.LogWarning($"Failed to get new value for {title} on updating default behaviour.");
                return;
            }

            // Stores only the new default; the current value is left unchanged.
            defaultValue = value;
        }

        protected override void OnUpdateFromResetToDefaultValue(FallbackAction action)
        {
            base.OnUpdateFromResetToDefaultValue(action);

            var endValue = ParameterUtility.GetNewEndValue<float>(action.data);
            
            // The fallback end value is tagged SCENARIO_VALUE and applied at once.
            var value = FloatValue.Current(endValue, ChangeType.SCENARIO_VALUE, action.ownerActionNumber);
            SetValue(value, true);
        }

        public override void LoadValue(JValue value, ChangeType type)
        {
            base.LoadValue(value, type);
            // Only logs after the base call; the current value is left as it was.
            Debug.LogError("Loading local values is not supported for physical rotary knob parameters.");
        }

        protected override void OnResetFromConstraint(JValue previousValue)
        {
            base.OnResetFromConstraint(previousValue);
            Debug.LogError("Resetting from constraint is not supported for physical rotary knob parameters.");
        }

        public override JValue GetCurrentJValue()
        {
            return new JValue(currentValue);
        }

        /// <summary>
        /// Only the default has a create value, so min and max, though serialized in
        /// AddFieldsToJson, give null here like any other name.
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
        /// Copies title, fallbackDuration and all four value fields.
        /// </summary>
        public override ParameterInstance Clone()
        {
            return new PhysicalRotaryKnobInstance
            {
                title = title,
                fallbackDuration = fallbackDuration,
                defaultValue = defaultValue,
                currentValue = currentValue,
                minValue = minValue,
                maxValue = maxValue
            };
        }
    }
}
