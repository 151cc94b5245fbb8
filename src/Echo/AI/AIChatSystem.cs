/*
 * Base chat system that exposes the player's chat user and the message board set in the inspector.
 * By default it has no chat viewer and cannot hold a conversation; subclasses override those two
 * members.
 */
using Echo.Shared;
using UnityEngine;

namespace Echo.AI
{
    /// <summary>
    /// Manage the chat for all AI characters.
    /// </summary>
    public class AIChatSystem : EchoSystem, IAIChatProvider
    {
        [Header("Settings")]
        [SerializeField]
        protected ChatUser _user;

        [Header("References")]
        [SerializeField]
        protected AIChatMessageBoard _messageBoard;

        private AIChatSynchronizer _chatSynchronizer;
        private AIChatExporter _chatExporter;

        public ChatUser PlayerChatUser => _user;
        public IAIChatMessageBoard MessageBoard => _messageBoard;
        public virtual AIChatViewer ChatViewer => null;
        public virtual bool CanDoConversation => false;
        protected AIChatSynchronizer ChatSynchronizer => _chatSynchronizer;
        protected AIChatExporter ChatExporter => _chatExporter;

        #region Unity Methods
        /// <summary>
        /// Both components are looked up on this same GameObject and stay null when absent.
        /// </summary>
        private void Awake()
        {
            _chatSynchronizer = GetComponent<AIChatSynchronizer>();
            _chatExporter = GetComponent<AIChatExporter>();
        }

        #endregion
    }
}
