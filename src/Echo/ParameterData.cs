using System;
using Newtonsoft.Json.Linq;

namespace Echo
{
    /// <summary>
    /// A parameter of an interactable as the platform stores it: its title and its fields
    /// (default/min/max values and configuration for the interactable, start/end values and timing in a scenario).
    /// </summary>
    [Serializable]
    public struct ParameterData
    {
        public string title;
        public JObject fields;

        public ParameterData DeepCopy()
        {
            return new ParameterData
            {
                title = title,
                fields = (JObject)fields?.DeepClone()
            };
        }

        /// <summary>
        /// Creates the scenario part of a parameter: it starts and ends at the parameter's default value, right away.
        /// </summary>
        public static ParameterData CreateScenarioData(ParameterData defaultData)
        {
            JToken defaultValue = defaultData.fields["defaultValue"];

            return new ParameterData
            {
                title = defaultData.title,
                fields = new JObject
                {
                    ["startValue"] = defaultValue?.DeepClone(),
                    ["endValue"] = defaultValue?.DeepClone(),
                    ["duration"] = 0f,
                    ["speed"] = 0f,
                    ["delay"] = 0f
                }
            };
        }
    }
}
