/*
 * Serializable pair of integer bounds, a start and an end, for a wildcard.
 */
using System;

namespace Echo
{
    [Serializable]
    public struct ParameterWildcardConfiguration
    {
        public int startValue;
        public int endValue;
    }
}
