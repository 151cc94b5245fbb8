/*
 * Chat display contract that shows posted messages, loading indicators and promised messages, and
 * raises events for submitted text and for recording button presses and releases. CanPost has one
 * overload for a single user and one for a sender and recipient pair. SetChatLoading takes a
 * maxTime that defaults to 60, and Close takes clearChat, which defaults to false.
 */
using Echo.AI;
using System;
using UnityEngine;

namespace Echo.Shared
{
    public interface IAIChatViewer
    {
        bool HasFocusedInputField { get; }
        bool IsPromisingMessages { get; }
        bool HasPromisedMessages { get; }
        ChatUser AIUser { get; }
        ChatUser InputUser { get; }
        bool IsOpened { get; }

        event Action<string> TextInputSubmitted;
        event Action StartedPressingRecordingButton;
        event Action StoppedPressingRecordingButton;

        void SetAIUser(ChatUser user, string language);
        void EnableUserInput(bool value);
        void FocusInputField();
        void SetInputHint(AIChatInputHint hint);
        bool CanPost(ChatUser user);
        bool CanPost(ChatUser from, ChatUser to);
        void PostMessage(string username, string message, Color color);
        void SetChatLoading(string username, Color color, float maxTime = 60);
        void CancelChatLoading();
        /// <summary>
        /// postFrequency and graceTime are passed with the promised text; CompleteMessagePromise is
        /// the matching call that completes it.
        /// </summary>
        void PromiseMessage(string speakerName, string text, Color color, float postFrequency, float graceTime);
        void CompleteMessagePromise();
        void ClearChat();
        void Close(bool clearChat = false);
    }
}
