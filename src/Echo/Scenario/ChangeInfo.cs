/*
 * Describes one parameter change in a scenario instance: its owner, the interactable, parameter
 * and field it targets, its ChangeType, and the new value as a raw JSON token. FromJToken reads it
 * from JSON, IsValid checks that it names a target and carries a value, and ToString formats every
 * field for logs.
 */
using Echo.Shared;
using Newtonsoft.Json.Linq;

namespace Echo.Scenario
{
    public struct ChangeInfo
    {
        public int scenarioInstanceIndex;
        public int ownerActorNumber;
        public string interactableIdentifier;
        public string parameterTitle;
        public string fieldName;
        public ChangeType changeType;
        public JToken value;

        /// <summary>
        /// Requires all three target strings to be non-empty and value to be non-null. The two
        /// indices and changeType are not checked, so zero or negative numbers still pass.
        /// </summary>
        public bool IsValid()
        {
            if (string.IsNullOrEmpty(interactableIdentifier))
            {
                return false;
            }
            if (string.IsNullOrEmpty(parameterTitle))
            {
                return false;
            }
            if (string.IsNullOrEmpty(fieldName))
            {
                return false;
            }
            if (value == null)
            {
                return false;
            }

            return true;
        }

        public override string ToString()
        {
            return
                $"Change Info: scenarioInstance: {scenarioInstanceIndex},  owner: {ownerActorNumber}, interactable:{interactableIdentifier}, parameter:{parameterTitle}, type: {changeType}, field:{fieldName}, Value:{value}";
        }

        public static ChangeInfo FromJToken(JToken token)
        {
            var changeInfo = new ChangeInfo();

            changeInfo.scenarioInstanceIndex = (int)token["scenarioInstanceIndex"].IntValue();
            changeInfo.ownerActorNumber = (int)token["ownerActorNumber"].IntValue();
            changeInfo.interactableIdentifier = token["interactableIdentifier"].StringValue();
            changeInfo.parameterTitle = token["parameterTitle"].StringValue();
            changeInfo.fieldName = token["fieldName"].StringValue();
            changeInfo.changeType = token["changeType"].EnumValue<ChangeType>();
            // The token is stored as is, not cloned, so this struct and the source JSON share the
            // same token object.
            changeInfo.value = token["value"];

            return changeInfo;
        }
    }
}
