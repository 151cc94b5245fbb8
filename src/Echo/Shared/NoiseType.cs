using UnityEngine;

namespace Echo.Shared
{
    public enum NoiseType
    {
        [InspectorName("Random Range")]
        RANDOM_RANGE,
        [InspectorName("Perlin")]
        PERLIN
    }
}
