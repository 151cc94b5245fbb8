using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Echo.Scenario.OutputProviders
{

    /// <summary>
    /// Appends each new value of this parameter to _target's current value.
    /// </summary>
    public class StringParameterAppender : ParameterOutputProvider<StringInstance>
    {
        [Header("Settings")]
        [SerializeField]
        int _charLimit;

        [SerializeField]
        ParameterComponent<StringInstance> _target;


        protected override void OnInstanceValueChanged(StringInstance instance, ChangeType type)
        {
            StringInstance target = _target.Instance;
            
            // If the source is empty, the output target clears its value.
            if (instance.currentValue.Length == 0)
            {
                // Clearing keeps the incoming change type, while appends are always written as
                // USER_VALUE.
                JValue emptyValue = new JValue(string.Empty); 
                target.LoadValue(emptyValue, type);

                return;
            }

            // Otherwise, a string is constructed by appending the current
            // output value to the source value.
            string concat = target.currentValue + instance.currentValue;

            // Input that would push past _charLimit is dropped whole: with a limit of 4, "123"
            // plus "45" leaves "123".
            if(concat.Length > _charLimit)
            {
                return;
            }

            JValue value = new JValue(concat);
            target.LoadValue(value, ChangeType.USER_VALUE);
        }
    }
}
