/*
 * A chat entry pairing the sending user with the message text.
 */
namespace Echo.AI
{
    public struct ChatMessage
    {
        public ChatUser user;
        public string text;
    }
}
