/*
 * Serializable action settings: the target parameter, its data type, a duration, a speed, and the
 * new value as a string.
 */
using System;
using UnityEngine;

namespace Echo.Scenario
{
    [Serializable]
    public struct RawActionData
    {
        public const string INSPECTOR_NAME = "Action";

        public ParameterInfo parameter;
        public ParameterDataType dataType;
        public float duration;
        public float speed;
        public string newValue;
    }
}
