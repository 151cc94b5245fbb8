/*
 * Sets whether an AudioSource loops from a boolean parameter, without starting or stopping
 * playback, and lists the default boolean values in its JSON description.
 */
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Echo.Scenario
{
    public class ParameterLoopSound : ParameterComponent<BooleanInstance>
    {
        [Header("Graphic Values")]
        [SerializeField]
        private AudioSource _audioSource;

        public override void OnChangeStateRequest(ParameterStateChange change)
        {
            bool loop = Instance.currentValue;
            _audioSource.loop = loop;
        }

        public override void AddFieldsToJson(JObject json)
        {
            base.AddFieldsToJson(json);

            foreach (string enumValue in ParameterEnumValues.DEFAULT_BOOLEAN_VALUES)
            {
                AddEnumValueToJson(json, enumValue);
            }
        }
    }
}
