/*
 * Holds a collision parameter as a string whose default is "None". It has the same operator and
 * participant update paths as the button parameter, but a simpler SetValue. SetValue only stores a
 * changed value and, if asked, signals it; it neither requests a state change nor handles
 * cancelling. Operator handlers signal each accepted change, while the participant handler applies
 * values silently and may replace the default. The saved JSON marks the parameter as a string that
 * is not configurable.
 */
using System;
using Echo.Shared;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Echo.Scenario
{
    [Serializable]
    public class CollisionInstance : ParameterInstance
    {
        #region Values

        [Header("Create Values")] 
        public string defaultValue = "None";

        [Header("Explore Values")] 
        public string currentValue;

        #endregion

        #region Set Value

        /// <summary>
        /// Returns early on an equal string (ordinal comparison), so a repeated value is neither
        /// stored again nor signalled. The StringValue itself is signalled, so its change type and
        /// owner are kept.
        /// </summary>
        public void SetValue(StringValue value, bool signalChange = true)
        {
            if (value.value == currentValue)
            {
                return;
            }

            currentValue = value.value;

            if (signalChange)
            {
                SignalChange(value);
            }
        }

        #endregion

        #region Initialize Parameter

        /// <summary>
        /// Seeds both values from the stored field and signals the default, then the current value
        /// under the initialization change type.
        /// </summary>
        public override void InitializeDefaultValuesForOperator(ParameterData data, ScenarioLoadContext context)
        {
            base.InitializeDefaultValuesForOperator(data, context);

            defaultValue = ParameterUtility.GetFieldValue<string>(data, DEFAULT_VALUE_FIELD_NAME);
            currentValue = defaultValue;

            SignalChange(StringValue.Default(defaultValue));
            SignalChange(StringValue.Current(currentValue, ChangeType.INITIALIZATION_VALUE));
        }

        public override void InitializeScenarioValuesForOperator(ScenarioActionData data)
        {
            base.InitializeScenarioValuesForOperator(data);

            // Goes through SetValue, so a start value equal to the seeded default produces no
            // signal.
            var startValue = StringValue.Current(ParameterUtility.GetStartValue<string>(data), ChangeType.INITIALIZATION_VALUE);
            SetValue(startValue, true);
        }

        #endregion

        #region Scenario

        public override void OnScenarioStartForOperator(ScenarioActionData data)
        {
            base.OnScenarioStartForOperator(data);
            // Re-announces the current value with the scenario change type; SetValue would drop it
            // as unchanged.
            SignalChange(StringValue.Current(currentValue, ChangeType.SCENARIO_VALUE));
        }

        protected override void OnUpdateFromCondition(ConditionAction action)
        {
            base.OnUpdateFromCondition(action);

            var newValue = ParameterUtility.GetNewEndValue<string>(action.data);
            // A locally triggered condition counts as a user change; any other counts as a
            // scenario change.
            var changeType = action.isLocal ? ChangeType.USER_VALUE : ChangeType.SCENARIO_VALUE;

            var value = StringValue.Current(newValue, changeType, action.ownerActorNumber);
            SetValue(value, true);
        }

        public override void OnValueUpdateReceivedForOperator(ChangeInfo change)
        {
            base.OnValueUpdateReceivedForOperator(change);

            // Values that cannot be read as a string are logged and ignored.
            if (!JValueUtility.TryGetValue<string>(change.value, out var newValue))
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

            if (!JValueUtility.TryGetValue<string>(change.value, out var newValue))
            {
                Debug.LogWarning($"Failed to get new value for {title} on value update received.");
                return;
            }

            // Field names other than the default and current ones fall through and change nothing.
            switch (change.fieldName)
            {
                case DEFAULT_VALUE_FIELD_NAME:
                    defaultValue = newValue;
                    break;
                case CURRENT_VALUE_FIELD_NAME:
                    var value = StringValue.Current(newValue, change.changeType, change.ownerActorNumber);
                    // Participants store the value without signalling it.
                    SetValue(value, false);
                    break;
            }
        }

        #endregion

        #region Save & Load

        public override void AddFieldsToJson(JObject json)
        {
            base.AddFieldsToJson(json);

            json[DEFAULT_VALUE_FIELD_NAME] = defaultValue;
            json[DATA_TYPE_FIELD_NAME] = (int)DataType.STRING;
            // Marks this parameter as not configurable, unlike the button parameter's saved
            // fields.
            json[CONFIGURABLE_FIELD_NAME] = false;
        }

        protected override void OnUpdateDefaultBehaviourForOperator(JValue newValue)
        {
            base.OnUpdateDefaultBehaviourForOperator(newValue);

            if (!JValueUtility.TryGetValue<string>(newValue, out var newDefaultValue))
            {
                Debug.LogWarning($"Failed to get new value for {title} on updating default behaviour.");
                return;
            }

            // Only the default is replaced; currentValue is left as it is.
            defaultValue = newDefaultValue;
        }

        protected override void OnUpdateFromResetToDefaultValue(FallbackAction action)
        {
            base.OnUpdateFromResetToDefaultValue(action);

            // The fallback's end value is applied as a scenario change and signalled if it
            // differs.
            var value = StringValue.Current(ParameterUtility.GetNewEndValue<string>(action.data), ChangeType.SCENARIO_VALUE, action.ownerActionNumber);
            SetValue(value, true);
        }

        public override void LoadValue(JValue value, ChangeType type)
        {
            base.LoadValue(value, type);
            // After the base call this only logs an error; neither value changes.
            Debug.LogError("Loading local values is not supported for collision parameters.");
        }

        protected override void OnResetFromConstraint(JValue previousValue)
        {
            base.OnResetFromConstraint(previousValue);
            Debug.LogError("Resetting from constraints is not supported for collision parameters.");
        }

        #endregion

        #region Getters

        public override JValue GetCurrentJValue()
        {
            return new JValue(currentValue);
        }

        public override JValue GetCreateJValue(string fieldName)
        {
            switch (fieldName)
            {
                case DEFAULT_VALUE_FIELD_NAME:
                    return new JValue(defaultValue);
            }

            // Only the default field has a create value; every other name yields null.
            return null;
        }

        #endregion

        #region INetworkDataSerializable

        public override ParameterInstance Clone()
        {
            // The copy carries the title, the fallback duration and both string values.
            return new CollisionInstance
            {
                title = title,
                fallbackDuration = fallbackDuration,
                defaultValue = defaultValue,
                currentValue = currentValue,
            };
        }

        #endregion
    }
}
