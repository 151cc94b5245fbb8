/*
 * Transform space choice: local or world.
 */
using UnityEngine;

namespace Echo.Scenario
{
    public enum TransformSpace
    {
        [InspectorName("Local")]
        LOCAL,
        [InspectorName("World")]
        WORLD
    }
}
