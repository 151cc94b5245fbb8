/*
 * Easing curves that can be chosen in the inspector: none, or sine ease out, ease in or ease
 * in-out.
 */
using UnityEngine;

namespace Echo.Shared
{
    public enum EasingType
    {
        [InspectorName("None")]
        NONE,
        [InspectorName("Ease Out Sine")]
        EASE_OUT_SINE,
        [InspectorName("Ease In Sine")]
        EASE_IN_SINE,
        [InspectorName("Ease In Out Sine")]
        EASE_IN_OUT_SINE
    }
}
