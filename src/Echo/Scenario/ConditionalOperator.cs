/*
 * Joins conditions; AND is zero, so an unset field defaults to AND rather than NONE.
 */
namespace Echo.Scenario
{
    public enum ConditionalOperator
    {
        AND,
        OR,
        NONE
    }
}
