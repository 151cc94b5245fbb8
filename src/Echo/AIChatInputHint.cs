/*
 * Declares four hint values, numbered 0 through 3 by default.
 */
namespace Echo
{
    public enum AIChatInputHint
    {
        USAGE,
        TYPING,
        RECORDING,
        BUSY_CHARACTER,
    }
}
