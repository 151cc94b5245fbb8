/*
 * Describes one timed parameter change in a scenario: the target interactable and parameter, the
 * start and end values, and the duration, delay and speed it runs with. It is built either from an
 * interactable's parameter fields or from a flat JSON token.
 */
using Echo.Shared;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Echo.Scenario
{
    public struct ScenarioActionData
    {
        public string interactableIdentifier;
        public string parameterTitle;
        
        public JValue startValue;
        public JValue endValue;
        
        public float duration;
        public float delay;
        public float speed;

        /// <summary>
        /// Identifiers come from the interactable and parameter data, and values and timings come
        /// from the fields object; startValue and endValue must be primitive JSON values for the
        /// casts to succeed.
        /// </summary>
        public static ScenarioActionData FromInteractableData(InteractableData interactableData, ParameterData parameter, JObject fields)
        {
            return new ScenarioActionData
            {
                interactableIdentifier = interactableData.interactableIdentifier,
                parameterTitle = parameter.title,
                startValue = (JValue)fields["startValue"],
                endValue = (JValue)fields["endValue"],
                duration = ScenarioJsonUtility.ValueOrDefault<float>(fields, "duration"),
                delay = ScenarioJsonUtility.ValueOrDefault<float>(fields, "delay"),
                speed = ScenarioJsonUtility.ValueOrDefault<float>(fields, "speed")
            };
        }

        /// <summary>
        /// Reads the same keys from one flat token and converts the timings through
        /// JValueUtility.FloatValue.
        /// </summary>
        public static ScenarioActionData FromJToken(JToken token)
        {
            return new ScenarioActionData
            {
                interactableIdentifier = token["interactableIdentifier"].ToString(),
                parameterTitle = token["parameterTitle"].ToString(),
                startValue = (JValue)token["startValue"],
                endValue = (JValue)token["endValue"],
                duration = JValueUtility.FloatValue(token["duration"]),
                delay = JValueUtility.FloatValue(token["delay"]),
                speed = JValueUtility.FloatValue(token["speed"]),
            };
        }
    }
}
