/*
 * Lifecycle states of an AI character, from idle through conversation to stopped.
 */
namespace Echo.AI
{
    public enum AICharacterState
    {
        IDLE,
        IN_CONVERSATION,
        ENDING_CONVERSATION,
        STOPPED
    }
}
