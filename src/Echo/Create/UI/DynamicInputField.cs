/*
 * Holds options for a dynamic input field; the only option is whether it can be configured.
 */
using Echo.Scenario;
using TMPro;
using UnityEngine;

namespace Echo.Create.UI
{
    public struct DynamicInputFieldOptions
    {
        public bool configurable;

        public static DynamicInputFieldOptions Configurable => new()
        {
            configurable = true
        };

        /// <summary>
        /// The configurable flag is taken from the parameter through
        /// ParameterUtility.GetConfigurable.
        /// </summary>
        public static DynamicInputFieldOptions ForParameter(ParameterData data)
        {
            return new DynamicInputFieldOptions
            {
                configurable = ParameterUtility.GetConfigurable(data)
            };
        }
    }
}
