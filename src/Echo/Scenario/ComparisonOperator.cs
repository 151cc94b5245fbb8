/*
 * Six comparison operators for scenario conditions, shown in the inspector as readable phrases
 * such as "greater than or equal to".
 */
using UnityEngine;

namespace Echo.Scenario
{
    public enum ComparisonOperator
    {
        [InspectorName("equals")]
        EQUALS,
        [InspectorName("not equals")]
        NOT_EQUALS,
        [InspectorName("greater than")]
        GREATER_THAN,
        [InspectorName("less than")]
        LESS_THAN,
        [InspectorName("greater than or equal to")]
        GREATER_THAN_OR_EQUAL_TO,
        [InspectorName("less than or equal to")]
        LESS_THAN_OR_EQUAL_TO
    }
}
