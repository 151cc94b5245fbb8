/*
 * Converts between instance values and graphic values using an array of InstanceGraphicValuePair
 * entries, and steps through the instance values one entry at a time. The two closest-value
 * lookups scan adjacent entries for the first interval that contains the input and return the
 * other field of the nearer endpoint. The next and previous lookups need an exact float match on
 * instanceValue and return the neighbouring entry's instance value. When nothing matches, each
 * method logs a warning and returns either 0 or the input value unchanged.
 */
using System;
using UnityEngine;

namespace Echo.Scenario
{
    public static class InstanceGraphicValuePairExtensions
    {
        public static float GetClosestGraphicValue(this InstanceGraphicValuePair[] pairs, float instanceValue)
        {
            for (int i = 0; i < pairs.Length; i++)
            {
                // Skipping the last index keeps pairs[i + 1] in range, so an array with fewer than
                // two entries never matches and reaches the warning.
                if (i + 1 == pairs.Length)
                    continue;

                // An interval only matches when its two entries ascend around the input, so the
                // search relies on the array being sorted ascending by instanceValue.
                if (instanceValue >= pairs[i].instanceValue && instanceValue <= pairs[i + 1].instanceValue)
                {
                    var aDiff = Math.Abs(instanceValue - pairs[i].instanceValue);
                    var bDiff = Math.Abs(instanceValue - pairs[i + 1].instanceValue);

                    // Ties go to the lower endpoint. With instance values 0 and 10 and input 5,
                    // both diffs are 5, so pairs[i].graphicValue is returned. A boundary input of
                    // 10 matches this earlier interval first, with bDiff 0.
                    if (aDiff <= bDiff)
                        return pairs[i].graphicValue;
                    return pairs[i + 1].graphicValue;
                }
            }

            Debug.LogWarning($"Failed to find graphic value for instance value {instanceValue}.");
            return 0f;
        }

        /// <summary>
        /// Tries to find the instance value to match the graphic value, if exact value does not exist, finds the closest instance value to match.
        /// </summary>
        public static float GetClosestInstanceValue(this InstanceGraphicValuePair[] pairs, float graphicValue)
        {
            for (int i = 0; i < pairs.Length; i++)
            {
                if (i + 1 == pairs.Length)
                    continue;

                if (graphicValue >= pairs[i].graphicValue && graphicValue <= pairs[i + 1].graphicValue)
                {
                    var aDiff = Math.Abs(graphicValue - pairs[i].graphicValue);
                    var bDiff = Math.Abs(graphicValue - pairs[i + 1].graphicValue);

                    if (aDiff <= bDiff)
                        return pairs[i].instanceValue;
                    return pairs[i + 1].instanceValue;
                }
            }

            Debug.LogWarning($"Failed to find instance value for graphic value {graphicValue}.");
            return 0f;
        }
        
        /// <summary>
        /// Tries to find the next available instance value to the given instance value
        /// </summary>
        public static float GetNextInstanceValue(this InstanceGraphicValuePair[] pairs, float instanceValue)
        {
            // Returning the input for the last entry clamps at the top and keeps pairs[i + 1] in
            // range below. With values 0, 10 and 20, an input of 10 gives 20 and 20 gives 20. The
            // array must not be empty.
            if (instanceValue == pairs[pairs.Length - 1].instanceValue)
                return instanceValue;
            
            for (int i = 0; i < pairs.Length; i++)
            {
                if (pairs[i].instanceValue == instanceValue)
                {
                    return pairs[i + 1].instanceValue;
                }
            }

            // An input that matches no entry exactly, such as 15 above, comes back unchanged.
            Debug.LogWarning($"Failed to find next instance value for instance value {instanceValue}.");
            return instanceValue;
        }
        
        /// <summary>
        /// Tries to find the previous available instance value to the given instance value
        /// </summary>
        public static float GetPreviousInstanceValue(this InstanceGraphicValuePair[] pairs, float instanceValue)
        {
            // Mirrors the check in GetNextInstanceValue: the first entry returns itself, which
            // also keeps pairs[i - 1] in range below.
            if (instanceValue == pairs[0].instanceValue)
                return instanceValue;
            
            for (int i = 0; i < pairs.Length; i++)
            {
                if (pairs[i].instanceValue == instanceValue)
                {
                    return pairs[i - 1].instanceValue;
                }
            }

            Debug.LogWarning($"Failed to find previous instance value for instance value {instanceValue}.");
            return instanceValue;
        }
    }
}
