/*
 * Declares a fixed list of string values for a string parameter without showing or acting on them:
 * state requests are ignored, and the JSON lists "None" and then every configured value in order.
 */
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Echo.Scenario
{
    public class ParameterEnumValue : ParameterComponent<StringInstance>
    {
        [Header("Graphical Values")]
        [SerializeField]
        private string[] _values;

        public override void OnChangeStateRequest(ParameterStateChange change)
        {
        }

        public override void AddFieldsToJson(JObject json)
        {
            base.AddFieldsToJson(json);

            // Add none string
            AddEnumValueToJson(json, "None");

            foreach (var value in _values)
            {
                AddEnumValueToJson(json, value);
            }
        }
    }
}
