/*
 * Tracks a UI button parameter as a string whose states include "Released", "Pressed" and "Held".
 * SetValue rejects "Held" and signals every other new state. It also turns a press into a
 * momentary event by putting currentValue back to "Released" right after handling it.
 * Initialization, conditions, fallbacks and network updates build StringValues tagged with a
 * ChangeType and feed them to SetValue, which here never calls RequestStateChange. Local loading
 * and constraint resets only log an error.
 */
using Echo.Shared;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Echo.Scenario
{
    [System.Serializable]
    public class UIButtonInstance : ParameterInstance
    {
        #region Create Values
        [Header("Create Values")]
        public string defaultValue = "Released";
        #endregion // Create Values
        
        #region Explore Values
        [Header("Explore Values")]
        public string currentValue;
        #endregion // Explore Values

        #region Value
        /// <summary>
        /// The order of steps matters: the equality check comes first, then the "Held" rejection,
        /// then the store and optional signal, then the reset. For example, with currentValue
        /// "Released", an incoming "Pressed" is signalled as "Pressed" and currentValue ends up
        /// "Released" again. A second "Pressed" is therefore not a duplicate and signals once more.
        /// </summary>
        public void SetValue(StringValue value, bool signalChange)
        {
            string newValueString = value.value;
            if (newValueString == currentValue)
            {
                return;
            }
            
            if (newValueString == "Held")
            {
                // We don't support setting the held state.
                Debug.LogWarning("Trying to set the UI button parameter to the held state. This is not supported.");
                return;
            }
            currentValue = value.value;
            
            if (signalChange)
            {
                SignalChange(value);
            }
            
            // The reset happens after the signal, so a press is broadcast but never stays the
            // stored state, and GetCurrentJValue reports "Released" afterwards. The reset also
            // happens when signalChange is false.
            if (newValueString == "Pressed")
            {
                currentValue = "Released";
            }
        }
        #endregion //Value
        
        #region Recording and Initializing
        public override void InitializeDefaultValuesForOperator(ParameterData data, ScenarioLoadContext context)
        {
            base.InitializeDefaultValuesForOperator(data, context);
            defaultValue = ParameterUtility.GetFieldValue<string>(data, DEFAULT_VALUE_FIELD_NAME);

            // currentValue is assigned directly, so a default of "Held" or "Pressed" is stored as
            // it is, without SetValue's rejection or reset. The default and the current value are
            // then both signalled.
            currentValue = defaultValue;
            SignalChange(StringValue.Default(defaultValue));
            SignalChange(StringValue.Current(currentValue,  ChangeType.INITIALIZATION_VALUE));
        }

        public override void InitializeScenarioValuesForOperator(ScenarioActionData data)
        {
            base.InitializeScenarioValuesForOperator(data);
            // The local variable named currentValue shadows the field inside this method. The
            // start value only goes through SetValue and does not replace defaultValue.
            StringValue currentValue = StringValue.Current(ParameterUtility.GetStartValue<string>(data), ChangeType.INITIALIZATION_VALUE);
            SetValue(currentValue, true);
        }

        public override void OnScenarioStartForOperator(ScenarioActionData data)
        {
            base.OnScenarioStartForOperator(data);
            // Signals the stored value as a SCENARIO_VALUE without going through SetValue's
            // checks.
            StringValue value = StringValue.Current(currentValue, ChangeType.SCENARIO_VALUE);
            SignalChange(value);
        }
        #endregion // Recording and Initializing


        #region Scenario
        protected override void OnUpdateFromCondition(ConditionAction action)
        {
            base.OnUpdateFromCondition(action);
            string startValue = ParameterUtility.GetNewEndValue<string>(action.data);
            // The change type records whether the condition was local, and the owner actor number
            // travels with the value.
            ChangeType changeType = action.isLocal ? ChangeType.LOCAL_CONDITION_VALUE : ChangeType.CONDITION_VALUE;
            StringValue stringValue = StringValue.Current(startValue, changeType, action.ownerActorNumber);
            SetValue(stringValue, true);
        }
        #endregion // Scenario
        
        #region Events
        public override void OnValueUpdateReceivedForOperator(ChangeInfo change)
        {
            base.OnValueUpdateReceivedForOperator(change);
            // Unreadable values are logged and dropped.
            if (!JValueUtility.TryGetValue<string>(change.value, out string newValue))
            {
                Debug.LogWarning($"Failed to get new value for {title} on value update received.");
                return;
            }
            
            StringValue value = StringValue.Current(newValue, change.changeType, change.ownerActorNumber);
            SetValue(value, true);
        }
        
        public override void OnValueUpdateReceivedForParticipant(ChangeInfo change)
        {
            base.OnValueUpdateReceivedForParticipant(change);
            if (!JValueUtility.TryGetValue<string>(change.value, out string newValue))
            {
                Debug.LogWarning($"Failed to get new value for {title} on value update received.");
                return;
            }

            // Only the default and current fields are handled. The current value is applied
            // without a signal, but a "Pressed" update is still reset to "Released".
            switch (change.fieldName)
            {
                case DEFAULT_VALUE_FIELD_NAME:
                    defaultValue = newValue;
                    break;
                case CURRENT_VALUE_FIELD_NAME:
                    StringValue value = StringValue.Current(newValue, change.changeType, change.ownerActorNumber);
                    SetValue(value, false);
                    break;
            }
        }
        #endregion // Events
        
         #region Serialization
        public override void AddFieldsToJson(JObject json)
        {
            base.AddFieldsToJson(json);
            
            // Writes the default string and records the data type as STRING.
            json[DEFAULT_VALUE_FIELD_NAME] = defaultValue;
            json[DATA_TYPE_FIELD_NAME] = (int)ParameterDataType.STRING;
        }
        #endregion // Serialization
        
        #region Default
        protected override void OnUpdateDefaultBehaviourForOperator(JValue newValue)
        {
            base.OnUpdateDefaultBehaviourForOperator(newValue);
            if (!JValueUtility.TryGetValue<string>(newValue, out string value))
            {
                Debug.LogWarning($"Failed to get new value for {title} on updating default behaviour.");
                return;
            }
            
            // Only the default changes; currentValue is untouched.
            defaultValue = value;
        }
        #endregion // Default
        
        #region Fallback
        protected override void OnUpdateFromResetToDefaultValue(FallbackAction action)
        {
            base.OnUpdateFromResetToDefaultValue(action);
            // Applies the new end value as a SCENARIO_VALUE with the action's ownerActionNumber. A
            // "Held" end value is rejected by SetValue.
            StringValue stringValue = StringValue.Current(ParameterUtility.GetNewEndValue<string>(action.data), ChangeType.SCENARIO_VALUE, action.ownerActionNumber);
            SetValue(stringValue, true);
        }
        #endregion // Fallback
        
        #region Single Player
        public override void LoadValue(JValue value, ChangeType type)
        {
            base.LoadValue(value, type);
            
            // This only logs an error, and the current value is not changed.
            Debug.LogError($"Loading local values is not supported for ui button parameters.");
        }
        #endregion // Single Player
        
        #region Constraint
        protected override void OnResetFromConstraint(JValue previousValue)
        {
            base.OnResetFromConstraint(previousValue);
            
            // This only logs an error, and the current value is not changed.
            Debug.LogError($"Resetting from constraint is not supported for ui button parameters.");
        }
        #endregion // Constraint
        
        #region Scenario Preview
        public override JValue GetCurrentJValue()
        {
            return new JValue(currentValue);
        }
        #endregion // Scenario Preview
        
        #region Actions
        public override JValue GetCreateJValue(string fieldName)
        {
            // Only the default field has a create value; other names return null.
            if (fieldName == DEFAULT_VALUE_FIELD_NAME)
            {
                return new JValue(defaultValue);
            }
            
            return null;
        }
        #endregion //Actions
        
        #region Clone
        public override ParameterInstance Clone()
        {
            // The copy is a new instance with the same title, fallback duration, default and
            // current value.
            UIButtonInstance instance = new UIButtonInstance();
            instance.title = title;
            instance.fallbackDuration = fallbackDuration;
            instance.defaultValue = defaultValue;
            instance.currentValue = currentValue;
            return instance;
        }
        #endregion // Clone
    }
}
