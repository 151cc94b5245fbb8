/*
 * Callback signature for a message, giving the sender, the recipient and the text.
 */
namespace Echo.AI
{
    public delegate void MessageReceivedHandler(ChatUser from, ChatUser to, string message);
}
