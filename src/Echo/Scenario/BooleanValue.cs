namespace Echo.Scenario
{
    /// <summary>
    /// A complete data asset for any changes to boolean values of the data hierarchy.
    /// </summary>
    public struct BooleanValue : IParameterValue<bool>
    {
        /// <summary>
        /// The name of the data field the value will be assigned to.
        /// </summary>
        public string fieldName { get; private set; }

        public bool value { get; private set; }

        public ChangeType type { get; private set; }

        public int ownerActorNumber { get; private set; }
        
        
        public static BooleanValue Default(bool value)
        {
            return new BooleanValue {
                fieldName = nameof(BooleanInstance.defaultValue),
                value = value,
                type = ChangeType.INITIALIZATION_VALUE,
                ownerActorNumber = 1
            };
        }

        public static BooleanValue Current(bool value, ChangeType type, int ownerActorNumber)
        {
            return new BooleanValue {
                fieldName = nameof(BooleanInstance.currentValue),
                value = value,
                type = type,
                ownerActorNumber = ownerActorNumber
            };
        }
        
        public static BooleanValue User(bool value, int ownerActorNumber)
        {
            return Current(value, ChangeType.USER_VALUE, ownerActorNumber);
        }
    }
}
