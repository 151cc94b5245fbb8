/*
 * Builds float parameter changes. Default, Min and Max target the defaultValue, minValue and
 * maxValue fields of FloatInstance as initialization values owned by actor 1, while Current and
 * User target currentValue. Field names come from nameof, so renaming a FloatInstance member keeps
 * them in step.
 */
namespace Echo.Scenario
{
    /// <summary>
    /// A complete data asset for any changes to float values of the data hierarchy.
    /// </summary>
    public struct FloatValue : IParameterValue<float>
    {
        /// <summary>
        /// The name of the data field the value will be assigned to.
        /// </summary>
        public string fieldName { get; private set; }

        public float value { get; private set; }

        public ChangeType type { get; private set; }

        public int ownerActorNumber { get; private set; }

        
        public static FloatValue Default(float value)
        {
            return new FloatValue {
                fieldName = nameof(FloatInstance.defaultValue),
                value = value,
                type = ChangeType.INITIALIZATION_VALUE,
                ownerActorNumber = 1
            };
        }

        /// <summary>
        /// Min and Max are never compared here: Min(5) and Max(2) are both accepted, and nothing in
        /// this struct relates them to Default.
        /// </summary>
        public static FloatValue Min(float value)
        {
            return new FloatValue {
                fieldName = nameof(FloatInstance.minValue),
                value = value,
                type = ChangeType.INITIALIZATION_VALUE,
                ownerActorNumber = 1
            };
        }

        public static FloatValue Max(float value)
        {
            return new FloatValue {
                fieldName = nameof(FloatInstance.maxValue),
                value = value,
                type = ChangeType.INITIALIZATION_VALUE,
                ownerActorNumber = 1
            };
        }
        
        /// <summary>
        /// When the caller omits ownerActorNumber it is 1, the same actor the initialization
        /// factories use.
        /// </summary>
        public static FloatValue Current(float value, ChangeType type, int ownerActorNumber = 1)
        {
            return new FloatValue {
                fieldName = nameof(FloatInstance.currentValue),
                value = value,
                type = type,
                ownerActorNumber = ownerActorNumber
            };
        }
        
        /// <summary>
        /// Gives the same result as Current(value, ChangeType.USER_VALUE, ownerActorNumber), except
        /// that the owner has no default.
        /// </summary>
        public static FloatValue User(float value, int ownerActorNumber)
        {
            return new FloatValue {
                fieldName = nameof(FloatInstance.currentValue),
                value = value,
                type = ChangeType.USER_VALUE,
                ownerActorNumber = ownerActorNumber
            };
        }
    }
}
