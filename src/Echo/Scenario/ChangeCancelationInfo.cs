/*
 * Names the parameter change to cancel: the scenario instance, interactable and parameter, plus a
 * field value. FromJObject reads it from JSON, CheckValidity checks it, and ToString formats it
 * for logs.
 */
using Echo.Shared;
using Newtonsoft.Json.Linq;

namespace Echo.Scenario
{
    public struct ChangeCancelationInfo
    {
        public int scenarioInstanceIndex;
        public string interactableIdentifier;
        public string parameterTitle;
        public JValue fieldValue;

        /// <summary>
        /// Only the two strings are checked. scenarioInstanceIndex and fieldValue can hold
        /// anything, including a null fieldValue.
        /// </summary>
        public bool CheckValidity()
        {
            if (string.IsNullOrEmpty(interactableIdentifier))
            {
                return false;
            }
            if (string.IsNullOrEmpty(parameterTitle))
            {
                return false;
            }

            return true;
        }

        public override string ToString()
        {
           return $"CancelationInfo: scenarioInstance: {scenarioInstanceIndex},  interactable:{interactableIdentifier}, parameter:{parameterTitle}, fieldValue:{fieldValue}";
        }

        /// <summary>
        /// If a string key is missing, the indexer returns null and ToString throws
        /// NullReferenceException. A fieldValue that is a JSON object or array fails the JValue
        /// cast with InvalidCastException. ToString on a string JValue gives the raw text without
        /// quotes.
        /// </summary>
        public static ChangeCancelationInfo FromJObject(JObject jObject)
        {
            return new ChangeCancelationInfo
            {
                scenarioInstanceIndex = (int)jObject["scenarioInstanceIndex"].IntValue(),
                interactableIdentifier = jObject["interactableIdentifier"].ToString(),
                parameterTitle = jObject["parameterTitle"].ToString(),
                fieldValue = (JValue)jObject["fieldValue"]
            };
        }
    }
}
