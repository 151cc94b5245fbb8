/*
 * Serializable mapping of one instance value to one graphic value.
 */
using System;

namespace Echo.Scenario
{
    [Serializable]
    public struct InstanceGraphicValuePair
    {
        public float instanceValue;
        public float graphicValue;
    }
}
