/*
 * Integer counterpart of the float value factories. Default, Min and Max build initialization
 * values owned by actor 1 for the matching IntegerInstance fields, and Current builds a change to
 * currentValue with a type chosen by the caller. There is no User factory, so a user change is
 * written as Current(v, ChangeType.USER_VALUE, owner).
 */
namespace Echo.Scenario
{
    /// <summary>
    /// A complete data asset for any changes to integer values of the data hierarchy.
    /// </summary>
    public struct IntValue : IParameterValue<int>
    {
        /// <summary>
        /// The name of the data field the value will be assigned to.
        /// </summary>
        public string fieldName { get; private set; }

        public int value { get; private set; }

        public ChangeType type { get; private set; }

        public int ownerActorNumber { get; private set; }


        public static IntValue Default(int value)
        {
            return new IntValue {
                fieldName = nameof(IntegerInstance.defaultValue),
                value = value,
                type = ChangeType.INITIALIZATION_VALUE,
                ownerActorNumber = 1
            };
        }

        /// <summary>
        /// Min and Max are not checked against each other or against Default; each factory only
        /// names its own field.
        /// </summary>
        public static IntValue Min(int value)
        {
            return new IntValue {
                fieldName = nameof(IntegerInstance.minValue),
                value = value,
                type = ChangeType.INITIALIZATION_VALUE,
                ownerActorNumber = 1
            };
        }

        public static IntValue Max(int value)
        {
            return new IntValue {
                fieldName = nameof(IntegerInstance.maxValue),
                value = value,
                type = ChangeType.INITIALIZATION_VALUE,
                ownerActorNumber = 1
            };
        }
        
        /// <summary>
        /// If ownerActorNumber is omitted it is 1.
        /// </summary>
        public static IntValue Current(int value, ChangeType type, int ownerActorNumber = 1)
        {
            return new IntValue {
                fieldName = nameof(IntegerInstance.currentValue),
                value = value,
                type = type,
                ownerActorNumber = ownerActorNumber
            };
        }
    }
}
