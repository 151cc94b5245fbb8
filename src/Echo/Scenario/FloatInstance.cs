/*
 * Holds a numeric parameter with a default, a min, a max and a current value, and moves the
 * current value over time by linear interpolation. Scenario actions interpolate between their own
 * start and end values. Conditions and fallbacks interpolate from _interpolationStartValue, the
 * value in place when the last action finished or a value was loaded or restored. Progress is the
 * action's elapsed time divided by its duration, and a zero duration jumps straight to the end
 * value. Each change goes through SetValue, which has no equality check, so every interpolation
 * step requests a state change.
 */
using System;
using Echo.Shared;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Echo.Scenario
{
    [Serializable]
    public class FloatInstance : ParameterInstance
    {
        #region Values

        [Header("Create Values")]
        public float defaultValue;

        /// <summary>
        /// Read from stored data, signalled once during initialization, and replaceable by
        /// participant updates.
        /// </summary>
        public float minValue;

        public float maxValue;

        [Header("Explore Values")]
        public float currentValue;

        /// <summary>
        /// Start point for condition and fallback interpolation. It is set at initialization, on
        /// load, on constraint reset and whenever a scenario, condition or fallback action
        /// finishes.
        /// </summary>
        private float _interpolationStartValue;

        #endregion

        #region Set Value

        /// <summary>
        /// Stores the value and requests a state change on every call, even when the value is
        /// unchanged. signalChange only decides whether the change is also signalled.
        /// </summary>
        public void SetValue(FloatValue value, bool signalChange = true)
        {
            var parameterValue = (IParameterValue<float>)value;
            currentValue = parameterValue.value;
            RequestStateChange(parameterValue);

            if (signalChange)
            {
                SignalChange(parameterValue);
            }
        }

        #endregion

        #region Initialize Parameter

        public override void InitializeDefaultValuesForOperator(ParameterData data, ScenarioLoadContext context)
        {
            base.InitializeDefaultValuesForOperator(data, context);

            defaultValue = ParameterUtility.GetFieldValue<float>(data, DEFAULT_VALUE_FIELD_NAME);
            minValue = ParameterUtility.GetFieldValue<float>(data, MIN_VALUE_FIELD_NAME);
            maxValue = ParameterUtility.GetFieldValue<float>(data, MAX_VALUE_FIELD_NAME);
            // Interpolation begins from the default until some action finishes or a value is
            // loaded.
            _interpolationStartValue = defaultValue;

            // The default, min and max are signalled in that order, before the current value.
            SignalChange(FloatValue.Default(defaultValue));
            SignalChange(FloatValue.Min(minValue));
            SignalChange(FloatValue.Max(maxValue));

            var value = FloatValue.Current(defaultValue, ChangeType.INITIALIZATION_VALUE);
            // Unlike the string parameters, the initial current value goes through SetValue, so a
            // state change is requested during initialization too.
            SetValue(value, true);
        }

        public override void InitializeScenarioValuesForOperator(ScenarioActionData data)
        {
            base.InitializeScenarioValuesForOperator(data);

            var startValue = ParameterUtility.GetStartValue<float>(data);
            // The scenario start value also becomes the default and the interpolation start.
            defaultValue = startValue;
            _interpolationStartValue = startValue;

            var value = FloatValue.Current(startValue, ChangeType.INITIALIZATION_VALUE);
            SetValue(value, true);
        }

        #endregion

        #region Scenario

        public override void OnScenarioStartForOperator(ScenarioActionData data)
        {
            base.OnScenarioStartForOperator(data);
            
            var value = FloatValue.Current(currentValue, ChangeType.SCENARIO_VALUE);
            // Re-announces the current value under the scenario change type without requesting a
            // state change.
            SignalChange(value);
        }

        protected override void OnScenarioStarting(ScenarioAction action)
        {
            base.OnScenarioStarting(action);

            var startValue = ParameterUtility.GetStartValue<float>(action.data);
            var endValue = ParameterUtility.GetEndValue<float>(action.data);

            float scenarioValue;
            // A zero duration skips interpolation, which also avoids dividing by zero, and takes
            // the end value at once.
            if (action.data.duration != 0)
            {
                var duration = action.data.duration;
                var scenarioProgression = action.currentActionTime / duration;
                // Mathf.Lerp clamps progress to 0..1. For example, start 0, end 10, duration 4 and
                // action time 1 give 2.5, and any time past 4 gives 10.
                scenarioValue = Mathf.Lerp(startValue, endValue, scenarioProgression);
            }
            else
            {
                scenarioValue = endValue;
            }

            var value = FloatValue.Current(scenarioValue, ChangeType.INTERPOLATION_VALUE);
            SetValue(value, true);
        }

        protected override void OnUpdateFromCondition(ConditionAction action)
        {
            base.OnUpdateFromCondition(action);

            var newValue = ParameterUtility.GetNewEndValue<float>(action.data);

            float scenarioValue;
            if (action.data.duration != 0)
            {
                var duration = action.data.duration;
                var scenarioProgression = action.currentActionTime / duration;
                // Starts from the value in place when the last action finished, not from the
                // action data. For example, a start of 5, a new value of 15 and half the duration
                // gone give 10.
                scenarioValue = Mathf.Lerp(_interpolationStartValue, newValue, scenarioProgression);
            }
            else
            {
                scenarioValue = newValue;
            }

            // Conditions always use the interpolation change type, whether they were triggered
            // locally or not.
            var value = FloatValue.Current(scenarioValue, ChangeType.INTERPOLATION_VALUE, action.ownerActorNumber);
            SetValue(value, true);
        }

        public override void OnValueUpdateReceivedForParticipant(ChangeInfo change)
        {
            base.OnValueUpdateReceivedForParticipant(change);

            if (!JValueUtility.TryGetValue<float>(change.value, out var newValue))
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
                    var value = FloatValue.Current(newValue, change.changeType, change.ownerActorNumber);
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
            json[MIN_VALUE_FIELD_NAME] = minValue;
            json[MAX_VALUE_FIELD_NAME] = maxValue;
            json[DATA_TYPE_FIELD_NAME] = (int)DataType.FLOAT;
        }

        protected override void OnUpdateDefaultBehaviourForOperator(JValue newValue)
        {
            base.OnUpdateDefaultBehaviourForOperator(newValue);

            if (!JValueUtility.TryGetValue<float>(newValue, out var newDefaultValue))
            {
                Debug.LogWarning($"Failed to get new value for {title} on updating default behaviour.");
                return;
            }

            defaultValue = newDefaultValue;
        }

        protected override void OnUpdateFromResetToDefaultValue(FallbackAction action)
        {
            base.OnUpdateFromResetToDefaultValue(action);

            var newValue = ParameterUtility.GetNewEndValue<float>(action.data);

            float finalValue;
            // Interpolation is skipped when the duration is zero or when either endpoint is
            // positive infinity. Lerp toward or from infinity gives infinity or NaN (for example
            // infinity times zero progress), so the end value is taken directly.
            if (action.data.duration != 0 &&
                !float.IsPositiveInfinity(_interpolationStartValue) &&
                !float.IsPositiveInfinity(newValue))
            {
                var duration = action.data.duration;
                var scenarioProgression = action.currentActionTime / duration;
                finalValue = Mathf.Lerp(_interpolationStartValue, newValue, scenarioProgression);
            }
            else
            {
                finalValue = newValue;
            }

            var value = FloatValue.Current(finalValue, ChangeType.INTERPOLATION_VALUE, action.ownerActionNumber);
            SetValue(value, true);
        }

        public override void LoadValue(JValue value, ChangeType type)
        {
            base.LoadValue(value, type);

            if (!JValueUtility.TryGetValue<float>(value, out var newValue))
            {
                Debug.LogWarning($"Failed to load local value for {title}");
                return;
            }

            // The loaded value becomes the interpolation start, so a following condition or
            // fallback moves away from it.
            _interpolationStartValue = newValue;

            // The loaded value is attributed to the controlling actor and is signalled.
            var floatValue = FloatValue.Current(newValue, type, ControllerActorNumber);
            SetValue(floatValue, true);
        }

        protected override void OnResetFromConstraint(JValue previousValue)
        {
            base.OnResetFromConstraint(previousValue);

            if (!JValueUtility.TryGetValue<float>(previousValue, out var newValue))
            {
                Debug.LogWarning($"Failed to reset from constraint for {title}");
                return;
            }

            // The restored previous value becomes the new interpolation start.
            _interpolationStartValue = newValue;

            var value = FloatValue.Current(newValue, ChangeType.USER_VALUE, ControllerActorNumber);
            // The restore is applied under the user change type without signalling, though a state
            // change is still requested.
            SetValue(value, false);
        }

        #endregion

        #region Getters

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
            }

            // Names other than the default, min and max yield null.
            return null;
        }

        public override JValue GetCurrentJValue()
        {
            return new JValue(currentValue);
        }

        #endregion

        #region Scenario End

        protected override void OnScenarioActionFinished(ScenarioAction action)
        {
            base.OnScenarioActionFinished(action);
            // The value reached when an action ends becomes the start of the next interpolation;
            // the condition and fallback handlers below do the same.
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

        #endregion

        #region INetworkDataSerializable

        public override ParameterInstance Clone()
        {
            // Copies the title, the fallback duration, the default, min, max and current values
            // into a new instance.
            return new FloatInstance
            {
                title = title,
                fallbackDuration = fallbackDuration,
                defaultValue = defaultValue,
                minValue = minValue,
                maxValue = maxValue,
                currentValue = currentValue,
            };
        }

        #endregion
    }
}
