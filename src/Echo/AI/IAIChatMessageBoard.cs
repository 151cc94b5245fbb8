/*
 * Contract for a chat board that keeps messages per user, posts whole or streamed AI text, and can
 * mirror actions through an IChatSynchronizer. PostMessage, LoadMessage and CancelMessageLoad each
 * take a synchronize flag that defaults to true, and they match the three operations that
 * IChatSynchronizer exposes. EnableSynchronization takes the synchronizer, and
 * DisableSynchronization takes nothing.
 */
using Echo.Shared;
using System;
using System.Collections.Generic;

namespace Echo.AI
{
    public interface IAIChatMessageBoard
    {
        event Action<string> TextAddedFromUserInput;

        IAIChatViewer Viewer { get; }
        bool HasPendingPartialText { get; }

        /// <summary>
        /// skip and limit both default to null, so a caller can ask for every message of one AI
        /// user.
        /// </summary>
        List<ChatMessage> GetAIMessages(ChatUser ai, int? skip = null, int? limit = null);
        void EnableSynchronization(IChatSynchronizer synchronizer);
        void DisableSynchronization();
        void PostMessage(ChatUser from, ChatUser to, string message, bool synchronize = true);
        void LoadMessage(ChatUser ai, ChatUser player = null, bool synchronize = true);
        void CancelMessageLoad(ChatUser ai, bool synchronize = true);
        void AddUser(ChatUser user);
        void PostMessageAsAI(ChatUser user, string message);
        void PostPartialMessageAsAI(ChatUser user, string partialText);
        void PostPartialMessageEndAsAI(ChatUser user, string partialText);
        void CompleteMessagePromiseIfPossible();
        void EnableUserInput(bool value);
        void SetInputHint(AIChatInputHint hint);
    }
}
