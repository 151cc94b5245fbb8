/*
 * Configures one condition-driven change: the target interactable and parameter, timing values,
 * whether it updates the default behaviour, a fallback duration, and the end value as a JSON
 * scalar. FromJToken builds it from JSON, DeepCopy makes an independent copy that includes a new
 * JValue, and GetRuntimeFallbackDuration picks the fallback time used at runtime.
 */
using Echo.Shared;
using Newtonsoft.Json.Linq;

namespace Echo.Scenario
{
    public struct ConditionActionData
    {
        public string interactableTitle;
        public string interactableIdentifier;
        public string parameterTitle;
        /// <summary>
        /// Kept as the plain int read from JSON.
        /// </summary>
        public int progressType;
        public float duration;
        public float delay;
        public float speed;

        // Sets whether changes update the default behaviour
        public bool updatesDefaultBehaviour;

        // After behaviour finishes this is the cancelation update duration
        public float fallbackDuration;

        /// <summary>
        /// A scalar JSON token. GetRuntimeFallbackDuration and DeepCopy both need it to be
        /// non-null.
        /// </summary>
        public JValue newEndValue;

        /// <summary>
        /// Returns 0 only when the end value is a Float token that
        /// ParameterWildcards.IsBooleanFloat accepts. Any other token type, including an Integer
        /// token, returns fallbackDuration unchanged. Example: a Float token that passes the check
        /// gives 0, while a String token gives fallbackDuration.
        /// </summary>
        public float GetRuntimeFallbackDuration()
        {
            if (newEndValue.Type != JTokenType.Float) return fallbackDuration;
            if (!ParameterWildcards.IsBooleanFloat(newEndValue.FloatValue())) return fallbackDuration;
            return 0;
        }

        /// <summary>
        /// newEndValue goes through the JValue copy constructor, so the copy does not share the
        /// token with this struct. Every other field is a value type or an immutable string.
        /// </summary>
        public ConditionActionData DeepCopy()
        {
            return new ConditionActionData
            {
                interactableTitle = interactableTitle,
                interactableIdentifier = interactableIdentifier,
                parameterTitle = parameterTitle,
                progressType = progressType,
                duration = duration,
                delay = delay,
                speed = speed,
                updatesDefaultBehaviour = updatesDefaultBehaviour,
                fallbackDuration = fallbackDuration,
                newEndValue = new JValue(newEndValue),
            };
        }

        public override string ToString()
        {
            return $"identifier: {interactableIdentifier}, title: {parameterTitle}, duration: {duration}, delay: {delay}, speed: {speed}, newEndValue: {newEndValue}";
        }

        /// <summary>
        /// ToString is used for the three string keys, so a missing key throws
        /// NullReferenceException. A newEndValue that is a JSON object or array throws
        /// InvalidCastException on the JValue cast.
        /// </summary>
        public static ConditionActionData FromJToken(JToken token)
        {
            var conditionActionData = new ConditionActionData();

            conditionActionData.interactableTitle = token["interactableTitle"].ToString();
            conditionActionData.interactableIdentifier = token["interactableIdentifier"].ToString();
            conditionActionData.parameterTitle = token["parameterTitle"].ToString();
            conditionActionData.progressType = (int)token["progressType"].IntValue();
            conditionActionData.duration = token["duration"].FloatValue();
            conditionActionData.delay = token["delay"].FloatValue();
            conditionActionData.speed = token["speed"].FloatValue();
            conditionActionData.updatesDefaultBehaviour = token["updatesDefaultBehaviour"].BoolValue();
            conditionActionData.fallbackDuration = token["fallbackDuration"].FloatValue();
            conditionActionData.newEndValue = (JValue)token["newEndValue"];

            return conditionActionData;
        }
    }
}
