/*
 * Value types a parameter can hold, namely float, integer, boolean or string, each with an
 * inspector label.
 */
using UnityEngine;

namespace Echo
{
    public enum ParameterDataType
    {
        [InspectorName("Float")]
        FLOAT,
        [InspectorName("Integer")]
        INT,
        [InspectorName("Boolean")]
        BOOLEAN,
        [InspectorName("String")]
        STRING,
    }
}
