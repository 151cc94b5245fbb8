/*
 * Holds a free-form string parameter with a default and a current value. Initialization, playback,
 * conditions, fallbacks, network updates, local loads and constraint resets all funnel into
 * SetValue. Each path wraps the string in a StringValue that carries a ChangeType and, where one
 * is known, an owner number. SetValue then stores the string, requests a state change and
 * optionally signals it. An inspector setting decides whether assigning the value already held
 * counts as a new change. Operator paths signal, while participant updates and constraint resets
 * write without signalling.
 */
using Echo.Shared;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Echo.Scenario
{
    [System.Serializable]
    public class StringInstance : ParameterInstance
    {
        #region Settings
        [Header("Settings")]
        [Tooltip("Whether the instance can be assigned the same value multiple times.")]
        [SerializeField]
        private bool _allowDuplicateValueAssignment = false;
        public override bool AcceptsDuplicateValueAssignment => _allowDuplicateValueAssignment;
        #endregion // Settings
        
        #region Create Values
        [Header("Create Values")]
        public string defaultValue;
        #endregion //Create Values

        #region Explore Values
        [Header("Explore Values")]
        public string currentValue;
        #endregion // Explore Values

        #region Value
        /// <summary>
        /// The equality check applies only when duplicates are disallowed. Otherwise every call
        /// reaches RequestStateChange and, if signalChange is true, SignalChange.
        /// </summary>
        public void SetValue(StringValue value, bool signalChange)
        {
            IParameterValue<string> stringValue = value;
            if (!_allowDuplicateValueAssignment && stringValue.value == currentValue)
            {
                return;
            }
            
            currentValue = stringValue.value;
            
            RequestStateChange(stringValue);
            
            if (signalChange)
            {
                SignalChange(stringValue);
            }
        }
        #endregion //Value
        
        #region Recording
        public override void InitializeDefaultValuesForOperator(ParameterData data, ScenarioLoadContext context)
        {
            base.InitializeDefaultValuesForOperator(data, context);
            defaultValue = ParameterUtility.GetFieldValue<string>(data, DEFAULT_VALUE_FIELD_NAME);
            
            // The default is signalled first and the current value then goes through SetValue. If
            // currentValue already equals the default and duplicates are disallowed, SetValue
            // returns early and no current-value signal is sent.
            SignalChange(StringValue.Default(defaultValue));
            SetValue(StringValue.Current(defaultValue, ChangeType.INITIALIZATION_VALUE), true);
        }

        public override void InitializeScenarioValuesForOperator(ScenarioActionData data)
        {
            base.InitializeScenarioValuesForOperator(data);
            string startValue = ParameterUtility.GetStartValue<string>(data);
            
            // The start value replaces the default before it is applied as an initialization
            // value.
            defaultValue = startValue;
            StringValue stringValue = StringValue.Current(startValue, ChangeType.INITIALIZATION_VALUE);
            SetValue(stringValue, true);
        }

        public override void OnScenarioStartForOperator(ScenarioActionData data)
        {
            base.OnScenarioStartForOperator(data);
            // Re-signals currentValue as a SCENARIO_VALUE by calling SignalChange directly, which
            // bypasses SetValue, so it is sent even when unchanged.
            StringValue stringValue = StringValue.Current(currentValue, ChangeType.SCENARIO_VALUE);
            SignalChange(stringValue);
        }
        #endregion // Recording

        #region Playback
        protected override void OnScenarioStarting(ScenarioAction action)
        {
            base.OnScenarioStarting(action);
            
            // Just set the value discretely.
            string endValue = ParameterUtility.GetEndValue<string>(action.data);
            // Playback takes the action's end value with no interpolation. That value also becomes
            // the new default, so later serialization and create values report it.
            defaultValue = endValue;
            StringValue stringValue = StringValue.Current(endValue, ChangeType.SCENARIO_VALUE);
            SetValue(stringValue, true);
        }
        #endregion //Playback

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
            // Unreadable values are logged and dropped, leaving currentValue unchanged.
            if (!JValueUtility.TryGetValue<string>(change.value, out string newValue))
            {
                Debug.LogWarning($"Failed to get new value for {title} on value update received.");
                return;
            }
            
            StringValue stringValue = StringValue.Current(newValue, change.changeType, change.ownerActorNumber);
            // The operator applies the received value and signals it again.
            SetValue(stringValue, true);
        }

        public override void OnValueUpdateReceivedForParticipant(ChangeInfo change)
        {
            base.OnValueUpdateReceivedForParticipant(change);
            if (!JValueUtility.TryGetValue<string>(change.value, out string newValue))
            {
                Debug.LogWarning($"Failed to get new value for {title} on value update received.");
                return;
            }

            // Only the default and current fields are handled, and any other field name is
            // ignored. The current value is stored without signalling it again.
            switch (change.fieldName)
            {
                case DEFAULT_VALUE_FIELD_NAME:
                    defaultValue = newValue;
                    break;
                case CURRENT_VALUE_FIELD_NAME:
                    StringValue stringValue = StringValue.Current(newValue, change.changeType, change.ownerActorNumber);
                    SetValue(stringValue, false);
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
            // This failure path logs an error rather than a warning, and defaultValue keeps its
            // old value.
            if (!JValueUtility.TryGetValue<string>(newValue, out string value))
            {
                Debug.LogError($"Failed to get new value for {title} on default behaviour update.");
                return;
            }
            
            // Only the default changes; currentValue keeps its value.
            defaultValue = value;
        }
        #endregion //Default

        #region Fallback
        protected override void OnUpdateFromResetToDefaultValue(FallbackAction action)
        {
            base.OnUpdateFromResetToDefaultValue(action);
            // Applies the new end value as a SCENARIO_VALUE tagged with the action's
            // ownerActionNumber.
            StringValue stringValue = StringValue.Current(ParameterUtility.GetNewEndValue<string>(action.data), ChangeType.SCENARIO_VALUE, action.ownerActionNumber);
            SetValue(stringValue, true);
        }
        #endregion // Fallback

        #region Single Player
        public override void LoadValue(JValue value, ChangeType type)
        {
            base.LoadValue(value, type);
            
            // Unpack the json blob into the new value.
            if (!JValueUtility.TryGetValue<string>(value, out string jsonValue))
            {
                Debug.LogError($"Failed to load new local value for {title}.");
                return;
            }

            // The loaded string is tagged with the caller's change type and with
            // ControllerActorNumber, then applied and signalled.
            StringValue newValue = StringValue.Current(jsonValue, type, ControllerActorNumber);

            SetValue(newValue, true);
        }
        #endregion //Single Player

        #region Constraint
        protected override void OnResetFromConstraint(JValue previousValue)
        {
            base.OnResetFromConstraint(previousValue);

            if (!JValueUtility.TryGetValue<string>(previousValue, out string previousValueString))
            {
                Debug.LogError($"Failed to get previous value for {title} on reset from constraint.");
                return;
            }
            
            // Restores the previous value as a USER_VALUE without signalling it. A state change is
            // still requested, unless the value is already current and duplicates are disallowed.
            StringValue previousStringValue = StringValue.Current(previousValueString, ChangeType.USER_VALUE, ControllerActorNumber);
            SetValue(previousStringValue, false);
        }
        #endregion // Constraint

        #region Scenario Preview
        public override JValue GetCurrentJValue()
        {
            // Returns the current string wrapped as a JValue.
            return new JValue(currentValue);
        }
        #endregion // Scenario Preview

        #region Actions
        public override JValue GetCreateJValue(string fieldName)
        {
            // Only the default field has a create value; any other name returns null.
            if (fieldName == DEFAULT_VALUE_FIELD_NAME)
            {
                return new JValue(defaultValue);
            }

            return null;
        }
        #endregion // Actions
        
        #region Clone
        public override ParameterInstance Clone()
        {
            // The copy also carries the duplicate-assignment setting, so it filters repeated
            // values the same way as the original.
            StringInstance instance = new StringInstance();
            instance.title = title;
            instance.fallbackDuration = fallbackDuration;
            instance.defaultValue = defaultValue;
            instance.currentValue = currentValue;
            instance._allowDuplicateValueAssignment = _allowDuplicateValueAssignment;
            return instance;
        }
        #endregion // Clone
    }
}
