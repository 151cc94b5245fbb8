using System;
using System.Collections.Generic;
using System.Linq;
using Echo.Shared;
using UnityEngine;

namespace Echo.AI
{
    /// <summary>
    /// Keeps the chat between players and AI characters: the users, the messages of each conversation with an AI
    /// character, and shows them on the chat viewer that was opened last. Messages can be synchronized with the other
    /// clients of a session and exported at the end of a play-through.
    /// </summary>
    public class AIChatMessageBoard : MonoBehaviour, IAIChatMessageBoard
    {
        [Header("Settings")]
        [SerializeField, Tooltip("Seconds between the words of a message the AI character is still giving.")]
        private float _partialTextPostFrequency = 0.05f;
        [SerializeField, Tooltip("Seconds a promised message waits for more text before it is shown as is.")]
        private float _partialTextGraceTime = 1.0f;
        [SerializeField, Tooltip("Seconds a loading message is shown at most.")]
        private float _maxMessageLoadTime = 60.0f;

        private readonly List<ChatUser> _users = new List<ChatUser>();
        private readonly Dictionary<ChatUser, List<ChatMessage>> _messages = new Dictionary<ChatUser, List<ChatMessage>>();

        private AIChatViewer _viewer;
        private IChatSynchronizer _synchronizer;
        private IChatExporter _exporter;
        private ChatUser _pendingPartialTextUser;

        public event Action<string> TextAddedFromUserInput;
        public event Action StartedPressingRecordingButton;
        public event Action StoppedPressingRecordingButton;

        public IAIChatViewer Viewer => _viewer;
        public bool HasPendingPartialText => _pendingPartialTextUser != null;
        public bool HasFocusInUI => _viewer != null && _viewer.HasFocusedInputField;
        public bool HasMessages => _messages.Values.Any(messages => messages.Count > 0);

        #region Unity Methods

        private void OnDestroy()
        {
            SetViewer(null);
            CreateExportBackupIfNecessary();
        }

        #endregion

        /// <summary>
        /// Shows the chat on the viewer and takes the player's input from it. A viewer calls this when it is opened.
        /// </summary>
        public void SetViewer(AIChatViewer viewer)
        {
            if (_viewer == viewer)
            {
                return;
            }

            if (_viewer != null)
            {
                _viewer.TextInputSubmitted -= OnTextInputSubmitted;
                _viewer.StartedPressingRecordingButton -= OnStartedPressingRecordingButton;
                _viewer.StoppedPressingRecordingButton -= OnStoppedPressingRecordingButton;
            }

            _viewer = viewer;

            if (_viewer != null)
            {
                _viewer.TextInputSubmitted += OnTextInputSubmitted;
                _viewer.StartedPressingRecordingButton += OnStartedPressingRecordingButton;
                _viewer.StoppedPressingRecordingButton += OnStoppedPressingRecordingButton;
            }
        }

        #region Users

        public void AddUser(ChatUser user)
        {
            if (user == null || _users.Contains(user))
            {
                return;
            }

            _users.Add(user);
        }

        public void RemoveUser(string userName)
        {
            _users.RemoveAll(user => user.userName == userName);
        }

        public void RemoveUser(ChatUser user)
        {
            _users.Remove(user);
        }

        public void ClearUsers(ChatUserType type)
        {
            _users.RemoveAll(user => user.type == type);
        }

        #endregion

        #region Messages

        /// <summary>
        /// The messages of the conversation with an AI character, oldest first.
        /// </summary>
        /// <param name="ai">The AI character.</param>
        /// <param name="skip">Number of latest messages to leave out.</param>
        /// <param name="limit">Maximum number of messages (the latest ones after those left out).</param>
        public List<ChatMessage> GetAIMessages(ChatUser ai, int? skip = null, int? limit = null)
        {
            if (ai == null || !_messages.TryGetValue(ai, out List<ChatMessage> messages))
            {
                return new List<ChatMessage>();
            }

            int end = Mathf.Max(0, messages.Count - skip.GetValueOrDefault());
            int start = limit.HasValue ? Mathf.Max(0, end - limit.Value) : 0;
            return messages.GetRange(start, end - start);
        }

        public void PostMessage(ChatUser from, ChatUser to, string message, bool synchronize = true)
        {
            AddMessage(from, to, message);

            if (_viewer != null && _viewer.CanPost(from, to))
            {
                _viewer.PostMessage(from.userName, message, from.textColor);
            }

            if (synchronize)
            {
                _synchronizer?.PostMessage(from, to, message);
            }
        }

        public void PostMessageAsPlayer(ChatUser user, string message)
        {
            PostMessage(user, _viewer?.AIUser, message);
        }

        public void PostMessageAsAI(ChatUser user, string message)
        {
            PostMessage(user, _viewer?.InputUser, message);
        }

        /// <summary>
        /// Shows the text an AI character has given so far of the message it is still giving.
        /// </summary>
        public void PostPartialMessageAsAI(ChatUser user, string partialText)
        {
            _pendingPartialTextUser = user;

            if (_viewer != null && _viewer.CanPost(user))
            {
                _viewer.PromiseMessage(user.userName, partialText, user.textColor, _partialTextPostFrequency,
                    _partialTextGraceTime);
            }
        }

        /// <summary>
        /// Shows the whole message an AI character has given and keeps it in the conversation.
        /// </summary>
        public void PostPartialMessageEndAsAI(ChatUser user, string partialText)
        {
            ChatUser to = _viewer?.InputUser;
            AddMessage(user, to, partialText);

            if (_viewer != null && _viewer.CanPost(user))
            {
                _viewer.PromiseMessage(user.userName, partialText, user.textColor, _partialTextPostFrequency,
                    _partialTextGraceTime);
            }

            _synchronizer?.PostMessage(user, to, partialText);
            _pendingPartialTextUser = null;
        }

        /// <summary>
        /// Shows the promised message at once, unless an AI character is still giving it.
        /// </summary>
        public void CompleteMessagePromiseIfPossible()
        {
            if (HasPendingPartialText || _viewer == null || !_viewer.HasPromisedMessages)
            {
                return;
            }

            _viewer.CompleteMessagePromise();
        }

        /// <summary>
        /// Shows that a user is preparing a message (e.g. an AI character is thinking).
        /// </summary>
        public void LoadMessage(ChatUser ai, ChatUser player = null, bool synchronize = true)
        {
            if (_viewer != null && _viewer.CanPost(ai))
            {
                _viewer.SetChatLoading(ai.userName, ai.textColor, _maxMessageLoadTime);
            }

            if (synchronize)
            {
                _synchronizer?.LoadMessage(ai, player);
            }
        }

        /// <summary>
        /// Shows that the player is preparing a message (e.g. recording speech).
        /// </summary>
        public void LoadMessageAsPlayer(ChatUser user, bool synchronize = true)
        {
            LoadMessage(user, null, synchronize);
        }

        public void CancelMessageLoad(ChatUser ai, bool synchronize = true)
        {
            _viewer?.CancelChatLoading();

            if (synchronize)
            {
                _synchronizer?.CancelMessageLoad(ai);
            }
        }

        /// <summary>
        /// Cancels the message the player was preparing.
        /// </summary>
        public void CancelMessageLoad(bool synchronize = true)
        {
            CancelMessageLoad(_viewer?.InputUser, synchronize);
        }

        /// <summary>
        /// Removes every message (after backing them up for the export).
        /// </summary>
        public void Clean()
        {
            CreateExportBackupIfNecessary();

            foreach (List<ChatMessage> messages in _messages.Values)
            {
                messages.Clear();
            }

            _pendingPartialTextUser = null;
            _viewer?.ClearChat();
        }

        /// <summary>
        /// Removes every message and user and stops synchronizing and exporting.
        /// </summary>
        public void Clear()
        {
            Clean();
            _users.Clear();
            DisableSynchronization();
            DisableExport();
        }

        private void AddMessage(ChatUser from, ChatUser to, string text)
        {
            // A conversation is kept under its AI character; messages to nobody in particular under their sender.
            ChatUser conversation = from.type == ChatUserType.AI || to == null ? from : to;
            if (!_messages.TryGetValue(conversation, out List<ChatMessage> messages))
            {
                messages = new List<ChatMessage>();
                _messages.Add(conversation, messages);
            }

            messages.Add(new ChatMessage { user = from, text = text });
            AddUser(from);
        }

        #endregion

        #region Input

        public void EnableUserInput(bool value)
        {
            _viewer?.EnableUserInput(value);
        }

        public void SetInputHint(AIChatInputHint hint)
        {
            _viewer?.SetInputHint(hint);
        }

        public void FocusUserInput()
        {
            _viewer?.FocusInputField();
        }

        private void OnTextInputSubmitted(string text)
        {
            TextAddedFromUserInput?.Invoke(text);
        }

        private void OnStartedPressingRecordingButton()
        {
            StartedPressingRecordingButton?.Invoke();
        }

        private void OnStoppedPressingRecordingButton()
        {
            StoppedPressingRecordingButton?.Invoke();
        }

        #endregion

        #region Synchronization and Export

        public void EnableSynchronization(IChatSynchronizer synchronizer)
        {
            DisableSynchronization();
            _synchronizer = synchronizer;
            _synchronizer?.Initialize(this);
        }

        public void DisableSynchronization()
        {
            _synchronizer?.DeInitialize();
            _synchronizer = null;
        }

        public void EnableExport(UserInOrganization user, IChatExporter exporter)
        {
            DisableExport();
            _exporter = exporter;
            _exporter?.Initialize(user, _messages);
        }

        public void DisableExport()
        {
            _exporter?.DeInitialize();
            _exporter = null;
        }

        /// <summary>
        /// The chat of the play-through to upload, or null when there is nothing to export.
        /// </summary>
        public string ExportChatMessages(string playThroughIdentifier)
        {
            return _exporter?.Export(playThroughIdentifier);
        }

        private void CreateExportBackupIfNecessary()
        {
            if (_exporter != null && HasMessages)
            {
                _exporter.CreateBackup();
            }
        }

        #endregion
    }
}
