using UnityEngine;

namespace Echo.Shared
{
    /// <summary>
    /// Varies values smoothly over time with Perlin noise.
    /// </summary>
    public static class NoiseUtility
    {
        /// <summary>
        /// Returns the value moved by at most <paramref name="amplitude"/> up or down, following Perlin noise over
        /// time at the given speed. A different offset gives a different noise.
        /// </summary>
        public static float GetPerlinNoiseValue(float value, float speed, float amplitude, float offset = 0f)
        {
            float noise = Mathf.PerlinNoise(Time.time * speed + offset, offset);
            return value + (noise * 2f - 1f) * amplitude;
        }
    }
}
