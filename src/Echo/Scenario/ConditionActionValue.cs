/*
 * Wraps a ConditionActionData as a parameter value aimed at the currentValue field, with the
 * change type and owner chosen by the caller; Current is the only factory.
 */
namespace Echo.Scenario
{
    public struct ConditionActionValue : IParameterValue<ConditionActionData>
    {
        /// <summary>
        /// The name of the data field the value will be assigned to.
        /// </summary>
        public string fieldName { get; private set; }

        public ConditionActionData value { get; private set; }

        public ChangeType type { get; private set; }

        public int ownerActorNumber { get; private set; }
        
        
        public static ConditionActionValue Current(ConditionActionData value, ChangeType type, int ownerActorNumber)
        {
            // The target field is named by a string literal rather than nameof, so the compiler
            // does not check it against any member.
            return new ConditionActionValue {
                fieldName = "currentValue",
                value = value,
                type = type,
                ownerActorNumber = ownerActorNumber
            };
        }
    }
}
