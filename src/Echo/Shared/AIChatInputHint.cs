/*
 * Hints the chat input can show: usage, typing, recording or a busy character.
 */
namespace Echo.Shared
{
    public enum AIChatInputHint
    {
        USAGE,
        TYPING,
        RECORDING,
        BUSY_CHARACTER
    }
}
