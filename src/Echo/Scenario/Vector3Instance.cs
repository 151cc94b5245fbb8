/*
 * Keeps a Vector3 parameter that travels as text, with ParameterUtility converting between strings
 * and vectors. SetValue parses each incoming string into currentValue, requests a state change and
 * optionally signals the original string. Playback, condition and fallback actions interpolate
 * linearly over the action's duration using the action's current time, and emit
 * INTERPOLATION_VALUE updates. Conditions and fallbacks interpolate from _interpolationStartValue.
 * That start is seeded from the default at initialization and moved to currentValue whenever a
 * scenario, condition or fallback action finishes. Playback instead reads its start from the
 * action data.
 */
using Echo.Shared;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Echo.Scenario
{
    [System.Serializable]
    public class Vector3Instance : ParameterInstance
    {
        #region Create Values
        [Header("Create Values")]
        public Vector3 defaultValue;
        #endregion //Create Values
        
        #region Explore Values
        [Header("Explore Values")]
        public Vector3 currentValue;
        #endregion // Explore Values

        /// <summary>
        /// Start point for condition and fallback interpolation. For example, with a default of
        /// (0,0,0), a condition that finishes at (2,0,0) moves the start to (2,0,0). A following
        /// fallback back to (0,0,0) then lerps from (2,0,0).
        /// </summary>
        private Vector3 _interpolationStartValue;

        #region Value
        /// <summary>
        /// There is no equality check, so every call parses the string, overwrites currentValue and
        /// requests a state change. Repeated interpolation steps that land on the same vector are
        /// therefore all applied and signalled. RequestStateChange and SignalChange receive the
        /// incoming text, not a string re-formatted from the parsed vector.
        /// </summary>
        public void SetValue(StringValue value, bool signalChange)
        {
            IParameterValue<string> stringValue = value;
            currentValue = ParameterUtility.StringToVector3(stringValue.value);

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
            string startValue = ParameterUtility.GetFieldValue<string>(data, DEFAULT_VALUE_FIELD_NAME);
            // The default text is parsed once into defaultValue and seeds the interpolation start.
            // The same text is then signalled as the default and applied as the initialization
            // value.
            defaultValue = ParameterUtility.StringToVector3(startValue);
            _interpolationStartValue = defaultValue;

            SignalChange(StringValue.Default(startValue));
            SetValue(StringValue.Current(startValue, ChangeType.INITIALIZATION_VALUE), true);
        }

        public override void InitializeScenarioValuesForOperator(ScenarioActionData data)
        {
            base.InitializeScenarioValuesForOperator(data);
            string startValue = ParameterUtility.GetStartValue<string>(data);
        
            // The start value becomes both the default and the interpolation start before it is
            // applied.
            defaultValue = ParameterUtility.StringToVector3(startValue);
            _interpolationStartValue = defaultValue;
            StringValue stringValue = StringValue.Current(startValue, ChangeType.INITIALIZATION_VALUE);
            SetValue(stringValue, true);
        }

        public override void OnScenarioStartForOperator(ScenarioActionData data)
        {
            base.OnScenarioStartForOperator(data);
            // currentValue is formatted back to text and signalled directly, which bypasses
            // SetValue.
            StringValue stringValue = StringValue.Current(ParameterUtility.Vector3ToString(currentValue), ChangeType.SCENARIO_VALUE);
            SignalChange(stringValue);
        }

        #endregion // Recording
        
        #region Playback
        protected override void OnScenarioStarting(ScenarioAction action)
        {
            base.OnScenarioStarting(action);
            
            // Interpolate the value to the end value over the duration if there is one.
            Vector3 startValue = ParameterUtility.StringToVector3(ParameterUtility.GetStartValue<string>(action.data));
            Vector3 endValue = ParameterUtility.StringToVector3(ParameterUtility.GetEndValue<string>(action.data));

            Vector3 interpolatedValue;
            // A zero duration jumps straight to the end value, which also avoids dividing by zero.
            // Otherwise the fraction is elapsed time over duration: time 0.5 of duration 2 gives
            // 0.25, and lerping (0,0,0) to (4,0,0) yields (1,0,0). Vector3.Lerp clamps the
            // fraction to the range 0 to 1, so times past the duration give the end value.
            if (action.data.duration != 0.0f)
            {
                float duration = action.data.duration;
                float percentage = action.currentActionTime / duration;
                
                interpolatedValue = Vector3.Lerp(startValue, endValue, percentage);
            }
            else
            {
                interpolatedValue = endValue;
            }

            StringValue updatedValue = StringValue.Current(ParameterUtility.Vector3ToString(interpolatedValue), ChangeType.INTERPOLATION_VALUE);
            SetValue(updatedValue, true);
        }

        #endregion //Playback
 
        #region Scenario
        protected override void OnUpdateFromCondition(ConditionAction action)
        {
            base.OnUpdateFromCondition(action);
            
            Vector3 endValue = ParameterUtility.StringToVector3(ParameterUtility.GetNewEndValue<string>(action.data));

            Vector3 interpolatedValue;
            StringValue updatedValue;
            // This uses the same interpolation as playback, but starts from
            // _interpolationStartValue instead of a start value in the action. The result carries
            // the action's owner actor number.
            if (action.data.duration != 0.0f)
            {
                float duration = action.data.duration;
                float percentage = action.currentActionTime / duration;
                
                interpolatedValue = Vector3.Lerp(_interpolationStartValue, endValue, percentage);
            }
            else
            {
                interpolatedValue = endValue;
            }

            updatedValue = StringValue.Current(ParameterUtility.Vector3ToString(interpolatedValue), ChangeType.INTERPOLATION_VALUE, action.ownerActorNumber);
            SetValue(updatedValue, true);
        }
        #endregion // Scenario

        #region Events
        public override void OnValueUpdateReceivedForParticipant(ChangeInfo change)
        {
            base.OnValueUpdateReceivedForParticipant(change);
            if (!JValueUtility.TryGetValue<string>(change.value, out string newValue))
            {
                Debug.LogWarning($"Failed to get new value for {title} on value update received.");
                return;
            }

            switch (change.fieldName)
            {
                case DEFAULT_VALUE_FIELD_NAME:
                    // A default update only changes defaultValue; the interpolation start stays
                    // where it was.
                    defaultValue = ParameterUtility.StringToVector3(newValue);
                    break;
                case CURRENT_VALUE_FIELD_NAME:
                    StringValue updatedValue = StringValue.Current(newValue, change.changeType, change.ownerActorNumber);
                    // The current vector is applied without signalling, and the state change is
                    // still requested.
                    SetValue(updatedValue, false);
                    break;
            }
        }
        #endregion // Events

        #region Serialization
        public override void AddFieldsToJson(JObject json)
        {
            base.AddFieldsToJson(json);
            
            // The vector is written as text, so the data type is recorded as STRING.
            json[DEFAULT_VALUE_FIELD_NAME] = ParameterUtility.Vector3ToString(defaultValue);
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
            
            // Only the default changes; currentValue and the interpolation start are untouched.
            defaultValue = ParameterUtility.StringToVector3(value);
        }

        #endregion // Default
        #region Fallback
        protected override void OnUpdateFromResetToDefaultValue(FallbackAction action)
        {
            base.OnUpdateFromResetToDefaultValue(action);
            
            // The fallback interpolates from _interpolationStartValue toward the new end value,
            // with the same zero-duration shortcut. The result is tagged with the action's
            // ownerActionNumber.
            Vector3 endValue = ParameterUtility.StringToVector3(ParameterUtility.GetNewEndValue<string>(action.data));

            Vector3 interpolatedValue;
            StringValue updatedValue;
            if (action.data.duration != 0.0f)
            {
                float duration = action.data.duration;
                float percentage = action.currentActionTime / duration;
                
                interpolatedValue = Vector3.Lerp(_interpolationStartValue, endValue, percentage);
            }
            else
            {
                interpolatedValue = endValue;
            }
            
            updatedValue = StringValue.Current(ParameterUtility.Vector3ToString(interpolatedValue), ChangeType.INTERPOLATION_VALUE, action.ownerActionNumber);
            SetValue(updatedValue, true);
        }

        #endregion // Fallback

        #region Single Player

        public override void LoadValue(JValue value, ChangeType type)
        {
            base.LoadValue(value, type);

            // Unreadable values are logged and dropped. A readable string is tagged with the given
            // change type and ControllerActorNumber, then applied and signalled.
            if (!JValueUtility.TryGetValue<string>(value, out string jsonValue))
            {
                Debug.LogWarning($"Failed to load local value for {title}");
                return;
            }
            
            // Unpack the json blob into the new value.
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
                Debug.LogWarning($"Failed to get previous value for {title} on reset from constraint.");
                return;
            }
            
            // Restores the previous vector as a USER_VALUE without signalling; SetValue still
            // requests the state change.
            StringValue previousStringValue = StringValue.Current(previousValueString, ChangeType.USER_VALUE, ControllerActorNumber);
            SetValue(previousStringValue, false);
        }

        #endregion // Constraint
        
        #region Scenario Preview
        public override JValue GetCurrentJValue()
        {
            // The current vector is returned as text in the same format that is used for
            // transport.
            return new JValue(ParameterUtility.Vector3ToString(currentValue));
        }
        #endregion // Scenario Preview

        #region Actions
        public override JValue GetCreateJValue(string fieldName)
        {
            if (fieldName == DEFAULT_VALUE_FIELD_NAME)
            {
                // Only the default field has a create value; other names return null.
                return new JValue(ParameterUtility.Vector3ToString(defaultValue));
            }
            
            return null;
        }
        #endregion // Actions
        
        #region Action Behaviour Completion
        protected override void OnScenarioActionFinished(ScenarioAction action)
        {
            base.OnScenarioActionFinished(action);
            // Each finished scenario, condition or fallback action moves the interpolation start
            // to where the value ended. The next condition or fallback then lerps from there.
            _interpolationStartValue = currentValue;
        }
        
        protected override void OnConditionActionFinished(ConditionAction action)
        {
            base.OnConditionActionFinished(action);
            _interpolationStartValue = currentValue;
        }
        
        protected override void OnFallbackActionFinished(FallbackAction action)
        {
            base.OnFallbackActionFinished(action);
            _interpolationStartValue = currentValue;
        }
        #endregion // Action Behaviour Completion
        
        #region Clone
        public override ParameterInstance Clone()
        {
            // The copy carries the title, fallback duration, default and current vector. Its
            // _interpolationStartValue stays at the Vector3 default of zero until initialization
            // or a finished action sets it.
            Vector3Instance instance = new Vector3Instance();
            instance.title = title;
            instance.fallbackDuration = fallbackDuration;
            instance.defaultValue = defaultValue;
            instance.currentValue = currentValue;
            return instance;
        }
        #endregion // Clone
    }
}
