/*
 * Enum-style string parameter composite whose JSON fields add a "None" option after the base
 * fields, then each configured value in inspector order.
 */
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Echo.Scenario
{
    public sealed class ParameterEnumValueComposite : ParameterComponentComposite<StringInstance>
    {
        [Header("Graphical Values")]
        [SerializeField] 
        private string[] _values;

        public override void AddFieldsToJson(JObject json)
        {
            base.AddFieldsToJson(json);
            
            AddEnumValueToJson(json, "None");
            
            foreach (var enumValue in _values)
                AddEnumValueToJson(json, enumValue);
        }
    }
}
