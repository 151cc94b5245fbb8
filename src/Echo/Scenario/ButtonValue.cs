/*
 * Builds change descriptions for a button parameter: which ButtonInstance field is targeted, the
 * new string value, the change type and the owning actor. Default targets defaultValue as an
 * initialization value owned by actor 1. Current targets currentValue with a type chosen by the
 * caller. User targets currentValue as a user change.
 */
using Echo.Shared;

namespace Echo.Scenario
{
    /// <summary>
    /// A complete data asset for any changes to button values of the data hierarchy.
    /// </summary>
    public struct ButtonValue : IParameterValue<string>
    {
        /// <summary>
        /// The name of the data field the value will be assigned to.
        /// </summary>
        public string fieldName { readonly get; private set; }

        public string value { readonly get; private set; }

        public ChangeType type { readonly get; private set; }

        public int ownerActorNumber { readonly get; private set; }
        
        /// <summary>
        /// Unlike the properties above, this is a public mutable field. Of the three factories only
        /// User sets it to true, so a value built by Default or Current stays non-cancelable unless
        /// a caller changes the field afterwards.
        /// </summary>
        public bool canCancelValueChange;

        
        public static ButtonValue Default(string value)
        {
            return new ButtonValue
            {
                fieldName = nameof(ButtonInstance.defaultValue),
                value = value,
                type = ChangeType.INITIALIZATION_VALUE,
                ownerActorNumber = 1,
                canCancelValueChange = false
            };
        }

        public static ButtonValue Current(string value, ChangeType type, int ownerActorNumber = 1)
        {
            return new ButtonValue
            {
                fieldName = nameof(ButtonInstance.currentValue),
                value = value,
                type = type,
                ownerActorNumber = ownerActorNumber,
                canCancelValueChange = false
            };
        }
        
        public static ButtonValue User(string value, int ownerActorNumber)
        {
            return new ButtonValue
            {
                fieldName = nameof(ButtonInstance.currentValue),
                value = value,
                type = ChangeType.USER_VALUE,
                ownerActorNumber = ownerActorNumber,
                canCancelValueChange = true
            };
        }
    }
}
