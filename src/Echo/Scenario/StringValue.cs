namespace Echo.Scenario
{
    /// <summary>
    /// A complete data asset for any changes to string values of the data hierarchy.
    /// </summary>
    public struct StringValue : IParameterValue<string>
    {
        /// <summary>
        /// The name of the data field the value will be assigned to.
        /// </summary>
        public string fieldName { get; private set; }

        public string value { get; private set; }

        public ChangeType type { get; private set; }

        public int ownerActorNumber { get; private set; }
        
        
        public static StringValue Default(string value)
        {
            return new StringValue {
                fieldName = nameof(StringInstance.defaultValue),
                value = value,
                type = ChangeType.INITIALIZATION_VALUE,
                ownerActorNumber = 1
            };
        }

        public static StringValue Current(string value, ChangeType type, int ownerActorNumber = 1)
        {
            return new StringValue {
                fieldName = nameof(StringInstance.currentValue),
                value = value,
                type = type,
                ownerActorNumber = ownerActorNumber
            };
        }
        
        public static StringValue User(string value, int ownerActorNumber)
        {
            return Current(value, ChangeType.USER_VALUE, ownerActorNumber);
        }
    }
}
