/*
 * Ways a parameter changes: toward an end value, or steadily up or down.
 */
namespace Echo
{
    public enum ParameterProgressType
    {
        ENDING_VALUE_WITH_DURATION,
        ENDING_VALUE_WITH_SPEED,
        INCREASING_VALUE_WITH_SPEED,
        DECREASING_VALUE_WITH_SPEED
    }
}
