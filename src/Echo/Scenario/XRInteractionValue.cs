/*
 * Builds change descriptions for an XR interaction parameter in the same shape as the button
 * value. Default targets XRInteractionInstance.defaultValue as an initialization value owned by
 * actor 1. Current targets currentValue with a type chosen by the caller and an owner that
 * defaults to 1. User targets currentValue as a user change.
 */
using Echo.Shared;
using Newtonsoft.Json;

namespace Echo.Scenario
{
    /// <summary>
    /// A complete data asset for any changes to XR interaction values of the data hierarchy.
    /// </summary>
    public struct XRInteractionValue : IParameterValue<string>
    {
        /// <summary>
        /// The name of the data field the value will be assigned to.
        /// </summary>
        public string fieldName { readonly get; private set; }

        public string value { readonly get; private set; }

        public ChangeType type { readonly get; private set; }

        public int ownerActorNumber { readonly get; private set; }

        /// <summary>
        /// Only User sets this to true; Default and Current set it to false. Because it is a public
        /// field, it can still be changed after construction.
        /// </summary>
        public bool canCancelValueChange;
        
        
        public static XRInteractionValue Default(string value)
        {
            return new XRInteractionValue
            {
                fieldName = nameof(XRInteractionInstance.defaultValue),
                value = value,
                type = ChangeType.INITIALIZATION_VALUE,
                ownerActorNumber = 1,
                canCancelValueChange = false
            };
        }

        public static XRInteractionValue Current(string value, ChangeType type, int ownerActorNumber = 1)
        {
            return new XRInteractionValue
            {
                fieldName = nameof(XRInteractionInstance.currentValue),
                value = value,
                type = type,
                ownerActorNumber = ownerActorNumber,
                canCancelValueChange = false
            };
        }
        
        /// <summary>
        /// Differs from Current(value, ChangeType.USER_VALUE, ownerActorNumber) only in marking the
        /// change as cancelable.
        /// </summary>
        public static XRInteractionValue User(string value, int ownerActorNumber)
        {
            return new XRInteractionValue
            {
                fieldName = nameof(XRInteractionInstance.currentValue),
                value = value,
                type = ChangeType.USER_VALUE,
                ownerActorNumber = ownerActorNumber,
                canCancelValueChange = true
            };
        }
    }
}
