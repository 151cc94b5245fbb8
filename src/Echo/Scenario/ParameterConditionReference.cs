using System;
using Echo.Shared;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Echo.Scenario
{
    /// <summary>
    /// Simple class to keep track of which parameter condition was triggered.
    /// </summary>
    [Serializable]
    public class ParameterConditionReference
    {
        [SerializeField] private ParameterComponentBase _component;
        [SerializeField] private ComparisonOperator     _comparison;
        [SerializeField] private string                 _value;
        
        private JValue _conditionValue;
        
        /// <summary>
        /// _component must be assigned, and its base instance must expose the current value.
        /// </summary>
        public bool IsTrue()
        {
            // We'll lazily convert the value string to a JValue to prevent the need for lots of insanely hacky code 
            // to initialize this in a valid way during the ParameterData's Deserialize method.
            if (_conditionValue == null)
            {
                // Parsed once and cached; later edits to _value are not seen unless the parse
                // returned null, in which case it parses again on every call.
                _conditionValue = JValueUtility.ParseToParameterDataType(_value);
            }

            return JValueUtility.CompareValues(_component.GetBaseInstance().GetCurrentJValue(), _conditionValue, _comparison);
        }
    }
}
