using System;
using UnityEngine;

namespace Echo.Shared
{
    /// <summary>
    /// Easing curves over a percentage from 0 to 1.
    /// </summary>
    public static class EasingFunctions
    {
        public static float easeInSine(float percentage)
        {
            return 1f - Mathf.Cos(percentage * Mathf.PI / 2f);
        }

        private static float easeOutSine(float percentage)
        {
            return Mathf.Sin(percentage * Mathf.PI / 2f);
        }

        public static float easeInOutSine(float percentage)
        {
            return -(Mathf.Cos(Mathf.PI * percentage) - 1f) / 2f;
        }

        /// <returns>The curve of the type; none for <see cref="EasingType.NONE"/>.</returns>
        public static EasingFunction GetFunction(EasingType type)
        {
            switch (type)
            {
                case EasingType.NONE:
                    return null;
                case EasingType.EASE_OUT_SINE:
                    return easeOutSine;
                case EasingType.EASE_IN_SINE:
                    return easeInSine;
                case EasingType.EASE_IN_OUT_SINE:
                    return easeInOutSine;
                default:
                    throw new ArgumentOutOfRangeException(nameof(type), type, null);
            }
        }
    }
}
