/*
 * Play modes; LOCAL has no InspectorName, so the inspector shows its default label for it.
 */
using UnityEngine;

namespace Echo.Scenario
{
    public enum ScenarioPlayMode
    {
        [InspectorName("Group")]
        GROUP,
        [InspectorName("Individual")]
        INDIVIDUAL,
        LOCAL,
        [InspectorName("Debug")]
        DEBUG
    }
}
