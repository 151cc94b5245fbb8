/*
 * Serializable options for showing a float as text: an optional custom format, a decimal count,
 * dot removal and use of the absolute value.
 */
using System;
using UnityEngine.Localization.Components;
using UnityEngine.Localization;

namespace Echo.Scenario
{
    [Serializable]
    public struct FloatTextOptions
    {
        public bool useCustomStringFormat;
        public string customStringFormat;

        public float decimals;
        public bool removeDecimalDot;
        public bool useAbsoluteValue;
    }
}
