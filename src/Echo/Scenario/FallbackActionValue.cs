/*
 * Wraps a FallbackActionData as a parameter value aimed at currentValue; the change type is always
 * FALLBACK_ACTION and only the owner actor comes from the caller.
 */
namespace Echo.Scenario
{
    public struct FallbackActionValue : IParameterValue<FallbackActionData>
    {
        /// <summary>
        /// The name of the data field the value will be assigned to.
        /// </summary>
        public string fieldName { get; private set; }

        public FallbackActionData value { get; private set; }

        public ChangeType type { get; private set; }

        public int ownerActorNumber { get; private set; }
        
        
        public static FallbackActionValue Current(FallbackActionData value, int ownerActorNumber)
        {
            // As with the condition action value, the field name is a plain string literal that
            // the compiler does not check.
            return new FallbackActionValue {
                fieldName = "currentValue",
                value = value,
                type = ChangeType.FALLBACK_ACTION,
                ownerActorNumber = ownerActorNumber
            };
        }
    }
}
