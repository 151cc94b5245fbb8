/*
 * Bit flags for which transform parts are synchronized; they combine, so POSITION | SCALE is 5.
 */
using System;
using UnityEngine;

namespace Echo.Scenario.Extension
{
    [Flags]
    public enum TransformSynchronizationType
    {
        [InspectorName("None")]
        NONE = 0,
        [InspectorName("Position")]
        POSITION = 1,
        [InspectorName("Rotation")]
        ROTATION = 2,
        [InspectorName("Scale")]
        SCALE = 4
    }
}
