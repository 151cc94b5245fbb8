/*
 * Scaling curves that can be chosen in the inspector: linear, logarithmic or segmented.
 */
using UnityEngine;

namespace Echo
{
    public enum ScalingMethod
    {
	    [InspectorName("Linear")]
	    LINEAR,
	    [InspectorName("Logarithmic")]
	    LOGARITHMIC,
	    [InspectorName("Segmented")]
	    SEGMENTED,
    }
}
