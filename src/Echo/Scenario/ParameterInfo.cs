using System;
using Newtonsoft.Json.Linq;

namespace Echo.Scenario
{
    /// <summary>
    /// Identifies a parameter of an interactable in a scenario.
    /// </summary>
    [Serializable]
    public struct ParameterInfo : IEquatable<ParameterInfo>
    {
        public string interactableIdentifier;
        public string parameterTitle;

        public ParameterInfo(ChangeInfo change)
        {
            interactableIdentifier = change.interactableIdentifier;
            parameterTitle = change.parameterTitle;
        }

        public ParameterInfo(ChangeCancelationInfo cancelation)
        {
            interactableIdentifier = cancelation.interactableIdentifier;
            parameterTitle = cancelation.parameterTitle;
        }

        public ParameterInfo(ConditionActionData action)
        {
            interactableIdentifier = action.interactableIdentifier;
            parameterTitle = action.parameterTitle;
        }

        public bool IsValid()
        {
            return !string.IsNullOrEmpty(interactableIdentifier) && !string.IsNullOrEmpty(parameterTitle);
        }

        /// <summary>
        /// Reads the parameter a condition (or any object with the same two keys) refers to.
        /// </summary>
        public static ParameterInfo FromJObject(JObject jObject)
        {
            return new ParameterInfo
            {
                interactableIdentifier = jObject["interactableIdentifier"]?.ToString(),
                parameterTitle = jObject["parameterTitle"]?.ToString()
            };
        }

        public bool Equals(ParameterInfo other)
        {
            return interactableIdentifier == other.interactableIdentifier && parameterTitle == other.parameterTitle;
        }

        public override bool Equals(object obj)
        {
            return obj is ParameterInfo other && Equals(other);
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(interactableIdentifier, parameterTitle);
        }

        public override string ToString()
        {
            return $"interactable: {interactableIdentifier}, parameter: {parameterTitle}";
        }
    }
}
