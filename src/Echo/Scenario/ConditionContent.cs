/*
 * Holds one relation condition: the interactable and parameter it reads, the comparison to apply
 * and the JSON value to compare with. FromJToken reads it from JSON and IsValid checks it.
 */
using Newtonsoft.Json.Linq;

namespace Echo.Scenario
{
    public struct ConditionContent
    {
        public string interactableTitle;
        public string interactableIdentifier;
        public string parameterTitle;
        public string comparison;
        public JValue fieldValue;

        /// <summary>
        /// False when any text field is null or empty or when fieldValue is null.
        /// </summary>
        public bool IsValid()
        {
            if (string.IsNullOrEmpty(interactableTitle))
                return false;

            if (string.IsNullOrEmpty(interactableIdentifier))
                return false;

            if (string.IsNullOrEmpty(parameterTitle))
                return false;

            if (string.IsNullOrEmpty(comparison))
                return false;

            if (fieldValue == null)
                return false;
                
            return true;
        }

        public static ConditionContent FromJToken(JToken token)
        {
            // Each key must be present, and fieldValue must be a primitive JSON value for the
            // JValue cast to succeed.
            return new()
            {
                interactableTitle = token["interactableTitle"].ToString(),
                interactableIdentifier = token["interactableIdentifier"].ToString(),
                parameterTitle = token["parameterTitle"].ToString(),
                comparison = token["comparison"].ToString(),
                fieldValue = (JValue)token["fieldValue"]
            };
        }
    }
}
