/*
 * Callback signature that receives the chat user a message load concerns.
 */
namespace Echo.AI
{
    public delegate void MessageLoadHandler(ChatUser user);
}
