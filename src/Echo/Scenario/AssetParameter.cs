/*
 * Unity property attribute that tags a serialized field with a ParameterDataType value.
 */
using UnityEngine;

namespace Echo.Scenario
{
    public class ParameterDataTypeAttribute : PropertyAttribute
    {
        public ParameterDataType Type { get; set; }
    }
}
