namespace Echo.AI
{
    /// <summary>
    /// Source of truth for all chat messages in an AI session.
    /// </summary>
    public interface IChatMessageBoard
    {
        void EnableSynchronization(IChatSynchronizer synchronizer);
        void DisableSynchronization();
        /// <summary>
        /// Every method here synchronizes unless the caller passes false; defaults bind at compile
        /// time.
        /// </summary>
        void PostMessage(ChatUser from, ChatUser to, string message, bool synchronize = true);
        void LoadMessage(ChatUser ai, ChatUser player = null, bool synchronize = true);
        void CancelMessageLoad(ChatUser ai, bool synchronize = true);
    }
}
