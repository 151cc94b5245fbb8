/*
 * Mirrors the board's post, load and cancel actions; Initialize binds it to the message board it
 * serves.
 */
namespace Echo.AI
{
    public interface IChatSynchronizer
    {
        void Initialize(IAIChatMessageBoard messageBoard);
        void DeInitialize();
        void PostMessage(ChatUser from, ChatUser to, string message);
        void LoadMessage(ChatUser ai, ChatUser player);
        void CancelMessageLoad(ChatUser ai);
    }
}
