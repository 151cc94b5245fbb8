/*
 * Transform axis choice, X, Y or Z, shown in lowercase in the inspector.
 */
using UnityEngine;

namespace Echo.Scenario
{
    public enum TransformAxis
    {
        [InspectorName("x")]
        X,
        [InspectorName("y")]
        Y,
        [InspectorName("z")]
        Z
    }
}
