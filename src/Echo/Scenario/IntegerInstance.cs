/*
 * Holds an integer scenario parameter with default, min, max and current values, and moves the
 * current value in response to scenario, condition and fallback actions. Operator-side
 * initialization reads the default, min and max from ParameterData, signals each of them, then
 * makes the default the current value. Timed actions interpolate toward an end value and round the
 * result to an integer. Scenario actions start from their own start value; condition and fallback
 * actions start from the remembered _interpolationStartValue. Each finished action stores the
 * value it reached as the start point for the next one.
 */
using System;
using Echo.Shared;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Echo.Scenario
{
    [Serializable]
    public class IntegerInstance : ParameterInstance
    {
        [Header("Create Values")]
        public int defaultValue;
        public int minValue;
        public int maxValue;
        
        [Header("Explore Values")]
        public int currentValue;

        /// <summary>
        /// Start point for condition and fallback interpolation. It is set to the default on
        /// operator init, to the start value on scenario init, and to a loaded or constraint value.
        /// It becomes currentValue whenever a scenario, condition or fallback action finishes.
        /// </summary>
        private int _interpolationStartValue;

        /// <summary>
        /// Writes currentValue and requests a state change, with no check against the previous
        /// value, so an unchanged value is still applied. SignalChange runs only when signalChange
        /// is true; the participant and constraint paths pass false.
        /// </summary>
        private void SetValue(IntValue value, bool signalChange)
        {
            var info = value as IParameterValue<int>;
            currentValue = info.value;
            RequestStateChange(info);
            if (signalChange) SignalChange(info);
        }

        /// <summary>
        /// Order matters here: the three bounds are signalled first, then SetValue stores the
        /// default as the current value and signals it, tagged INITIALIZATION_VALUE.
        /// </summary>
        public override void InitializeDefaultValuesForOperator(ParameterData data, ScenarioLoadContext context)
        {
            base.InitializeDefaultValuesForOperator(data, context);
            
            defaultValue = ParameterUtility.GetFieldValue<int>(data, DEFAULT_VALUE_FIELD_NAME);
            minValue = ParameterUtility.GetFieldValue<int>(data, MIN_VALUE_FIELD_NAME);
            maxValue = ParameterUtility.GetFieldValue<int>(data, MAX_VALUE_FIELD_NAME);

            // Seeds the start point so that a condition or fallback action arriving before any
            // action has finished interpolates from the default.
            _interpolationStartValue = defaultValue;
            
            SignalChange(IntValue.Default(defaultValue));
            SignalChange(IntValue.Min(minValue));
            SignalChange(IntValue.Max(maxValue));
            SetValue(IntValue.Current(defaultValue, ChangeType.INITIALIZATION_VALUE), true);
        }
        
        public override void InitializeScenarioValuesForOperator(ScenarioActionData data)
        {
            base.InitializeScenarioValuesForOperator(data);
            
            var startValue = ParameterUtility.GetStartValue<int>(data);
            
            // The scenario's start value replaces the default as well as the current value and the
            // interpolation start.
            defaultValue = startValue;
            _interpolationStartValue = startValue;

            var value = IntValue.Current(startValue, ChangeType.INITIALIZATION_VALUE);
            SetValue(value, true);
        }

        public override void OnScenarioStartForOperator(ScenarioActionData data)
        {
            base.OnScenarioStartForOperator(data);

            // Re-signals the value already held, tagged SCENARIO_VALUE, without changing it or
            // requesting a state change.
            var value = IntValue.Current(currentValue, ChangeType.SCENARIO_VALUE);
            SignalChange(value);
        }

        protected override void OnScenarioStarting(ScenarioAction action)
        {
            base.OnScenarioStarting(action);

            // This path interpolates between the action's own start and end values and does not
            // use _interpolationStartValue.
            var startValue = ParameterUtility.GetStartValue<int>(action.data);
            var endValue = ParameterUtility.GetEndValue<int>(action.data);

            int newValue;
            // A zero duration jumps straight to the end value instead of dividing by zero.
            if (action.data.duration != 0)
            {
                var fullDuration = action.data.duration;
                var currentTime = action.currentActionTime;
                var progress = currentTime / fullDuration;
                // Mathf.Lerp clamps progress to 0..1, and RoundToInt rounds halves to the even
                // integer. For example, with start 0, end 10 and progress 0.25, Lerp gives 2.5 and
                // the result is 2.
                newValue = Mathf.RoundToInt(Mathf.Lerp(startValue, endValue, progress));
            }
            else
            {
                newValue = endValue;
            }

            var value = IntValue.Current(newValue, ChangeType.INTERPOLATION_VALUE);
            SetValue(value, true);
        }
        
        protected override void OnUpdateFromCondition(ConditionAction action)
        {
            base.OnUpdateFromCondition(action);

            // Only an end value is read. The start is whatever value was reached when the previous
            // action finished, or was loaded or restored.
            var endValue = ParameterUtility.GetNewEndValue<int>(action.data);

            int newValue;
            if (action.data.duration != 0)
            {
                var fullDuration = action.data.duration;
                var currentTime = action.currentActionTime;
                var progress = currentTime / fullDuration;
                newValue = Mathf.RoundToInt(Mathf.Lerp(_interpolationStartValue, endValue, progress));
            }
            else
            {
                newValue = endValue;
            }
            
            // Passes the condition owner's actor number along with the value.
            var value = IntValue.Current(newValue, ChangeType.INTERPOLATION_VALUE, action.ownerActorNumber);
            SetValue(value, true);
        }

        /// <summary>
        /// Applies an incoming change to whichever field it names and ignores unknown field names.
        /// Only the current value goes through SetValue, and it is not signalled again.
        /// </summary>
        public override void OnValueUpdateReceivedForParticipant(ChangeInfo change)
        {
            base.OnValueUpdateReceivedForParticipant(change);

            // A value that cannot be read as an int is logged and dropped, and every field keeps
            // its value.
            if (!change.value.TryGetValue<int>(out var newValue))
            {
                Debug.LogWarning($"Failed to get new value for {title} on value update received.");
                return;
            }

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
                    var value = IntValue.Current(newValue, change.changeType, change.ownerActorNumber);
                    SetValue(value, false);
                    break;
            }
        }

        /// <summary>
        /// Writes the create-time fields and a fixed data type tag of 1; currentValue is supplied
        /// separately by GetCurrentJValue.
        /// </summary>
        public override void AddFieldsToJson(JObject json)
        {
            base.AddFieldsToJson(json);
            json[DEFAULT_VALUE_FIELD_NAME] = defaultValue;
            json[MIN_VALUE_FIELD_NAME] = minValue;
            json[MAX_VALUE_FIELD_NAME] = maxValue;
            json[DATA_TYPE_FIELD_NAME] = 1;
        }

        /// <summary>
        /// Stores only the new default; the current value and the interpolation start are left
        /// unchanged.
        /// </summary>
        protected override void OnUpdateDefaultBehaviourForOperator(JValue newValue)
        {
            base.OnUpdateDefaultBehaviourForOperator(newValue);

            if (!newValue.TryGetValue<int>(out var value))
            {
                Debug.LogWarning($"Failed to get new value for {title} on updating default behaviour.");
                return;
            }

            defaultValue = value;
        }

        protected override void OnUpdateFromResetToDefaultValue(FallbackAction action)
        {
            base.OnUpdateFromResetToDefaultValue(action);

            // Uses the same interpolation as the condition path, from _interpolationStartValue
            // toward the fallback's end value.
            var endValue = ParameterUtility.GetNewEndValue<int>(action.data);

            int newValue;
            if (action.data.duration != 0)
            {
                var fullDuration = action.data.duration;
                var currentTime = action.currentActionTime;
                var progress = currentTime / fullDuration;
                newValue = Mathf.RoundToInt(Mathf.Lerp(_interpolationStartValue, endValue, progress));
            }
            else
            {
                newValue = endValue;
            }
            
            var value = IntValue.Current(newValue, ChangeType.INTERPOLATION_VALUE, action.ownerActionNumber);
            SetValue(value, true);
        }

        /// <summary>
        /// A loaded value becomes the new interpolation start. It is applied and signalled with the
        /// caller's change type under ControllerActorNumber.
        /// </summary>
        public override void LoadValue(JValue value, ChangeType type)
        {
            base.LoadValue(value, type);

            if (!value.TryGetValue<int>(out var newValue))
            {
                Debug.LogWarning($"Failed to load local value for {title}");
                return;
            }

            _interpolationStartValue = newValue;
            var intValue = IntValue.Current(newValue, type, ControllerActorNumber);
            SetValue(intValue, true);
        }

        /// <summary>
        /// Restores a previous value as a USER_VALUE without signalling it, and moves the
        /// interpolation start there so later interpolation continues from it.
        /// </summary>
        protected override void OnResetFromConstraint(JValue previousValue)
        {
            base.OnResetFromConstraint(previousValue);

            if (!previousValue.TryGetValue<int>(out var newValue))
            {
                Debug.LogWarning($"Failed to reset from constraint for {title}");
                return;
            }
            
            _interpolationStartValue = newValue;
            var value = IntValue.Current(newValue, ChangeType.USER_VALUE, ControllerActorNumber);
            SetValue(value, false);
        }

        /// <summary>
        /// Returns null for any field name other than default, min or max, including the current
        /// value field.
        /// </summary>
        public override JValue GetCreateJValue(string fieldName)
        {
            switch (fieldName)
            {
                case DEFAULT_VALUE_FIELD_NAME:
                    return new JValue(defaultValue);
                case MIN_VALUE_FIELD_NAME:
                    return new JValue(minValue);                
                case MAX_VALUE_FIELD_NAME:
                    return new JValue(maxValue);
                default:
                    return null;
            }
        }

        public override JValue GetCurrentJValue()
        {
            return new JValue(currentValue);
        }

        protected override void OnScenarioActionFinished(ScenarioAction action)
        {
            base.OnScenarioActionFinished(action);
            // Each finished action records the value it reached, so the next condition or fallback
            // interpolation starts from there rather than from the default.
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

        /// <summary>
        /// Copies title, fallbackDuration and the four value fields. _interpolationStartValue is
        /// not copied and stays 0 in the clone until an initializer, load or finished action sets
        /// it.
        /// </summary>
        public override ParameterInstance Clone()
        {
            return new IntegerInstance
            {
                title = title,
                fallbackDuration = fallbackDuration,
                defaultValue = defaultValue,
                minValue = minValue,
                maxValue = maxValue,
                currentValue = currentValue
            };
        }
    }
}
