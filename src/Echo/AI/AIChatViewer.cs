using System;
using Echo.Shared;
using TMPro;
using UnityEngine;

namespace Echo.AI
{
    /// <summary>
    /// A chat window that shows the conversation between its input user (the player) and an AI character: posted
    /// messages, a loading message while a user prepares one, and the message an AI character is still giving, which
    /// is revealed a word at a time. The player types in its input field; the scene's record button calls
    /// <see cref="OnRecordingButtonPressed"/> and <see cref="OnRecordingButtonReleased"/>.
    /// </summary>
    public class AIChatViewer : MonoBehaviour, IAIChatViewer
    {
        [Header("References")]
        [SerializeField]
        private AIChatMessageBoard _messageBoard;
        [SerializeField]
        private TMP_InputField _inputField;
        [SerializeField]
        private Transform _messageContainer;
        [SerializeField]
        private TMP_Text _messagePrefab;

        [Header("Input Hints")]
        [SerializeField]
        private string _usageHint = "Type a message or hold the record button to talk.";
        [SerializeField]
        private string _typingHint = "Press enter to send your message.";
        [SerializeField]
        private string _recordingHint = "Recording... release the record button to send.";
        [SerializeField]
        private string _busyCharacterHint = "The character is busy.";

        private TMP_Text _loadingMessage;
        private string _loadingUsername;
        private float _loadingEndTime;

        private TMP_Text _promisedMessage;
        private string _promisedSpeaker;
        private Color _promisedColor;
        private string[] _promisedWords = Array.Empty<string>();
        private int _shownWordCount;
        private float _postFrequency;
        private float _graceTime;
        private float _nextPostTime;
        private float _lastPromiseTime;

        public event Action<string> TextInputSubmitted;
        public event Action StartedPressingRecordingButton;
        public event Action StoppedPressingRecordingButton;

        public bool HasFocusedInputField => _inputField != null && _inputField.isFocused;
        public bool IsPromisingMessages => _promisedMessage != null && _shownWordCount < _promisedWords.Length;
        public bool HasPromisedMessages => _promisedMessage != null;
        public ChatUser AIUser { get; private set; }
        public ChatUser InputUser { get; private set; }
        public bool IsOpened => gameObject.activeSelf;

        #region Unity Methods

        private void Awake()
        {
            if (_inputField != null)
            {
                _inputField.onSubmit.AddListener(OnInputSubmitted);
            }
        }

        private void OnDestroy()
        {
            if (_inputField != null)
            {
                _inputField.onSubmit.RemoveListener(OnInputSubmitted);
            }
        }

        private void Update()
        {
            if (_loadingMessage != null && Time.time >= _loadingEndTime)
            {
                CancelChatLoading();
            }

            if (_promisedMessage == null)
            {
                return;
            }

            if (_shownWordCount < _promisedWords.Length)
            {
                if (Time.time >= _nextPostTime)
                {
                    _shownWordCount++;
                    _nextPostTime = Time.time + _postFrequency;
                    ShowPromisedMessage();
                }
            }
            else if (Time.time >= _lastPromiseTime + _graceTime)
            {
                // No more text came in: the message is as it is shown.
                _promisedMessage = null;
            }
        }

        #endregion

        public void Open()
        {
            gameObject.SetActive(true);

            if (_messageBoard != null)
            {
                _messageBoard.SetViewer(this);
            }
        }

        public void Close(bool clearChat = false)
        {
            if (clearChat)
            {
                ClearChat();
            }

            gameObject.SetActive(false);
        }

        public void SetInputUser(ChatUser user)
        {
            InputUser = user;
        }

        public void SetAIUser(ChatUser user, string language)
        {
            AIUser = user;
        }

        public bool CanPost(ChatUser user)
        {
            return user != null && (user == AIUser || user == InputUser);
        }

        public bool CanPost(ChatUser from, ChatUser to)
        {
            return CanPost(from) || (to != null && to == AIUser);
        }

        #region Messages

        public void PostMessage(string username, string message, Color color)
        {
            if (_loadingUsername == username)
            {
                CancelChatLoading();
            }

            CreateMessage().text = FormatMessage(username, message, color);
        }

        public void SetChatLoading(string username, Color color, float maxTime = 60)
        {
            if (_loadingMessage == null)
            {
                _loadingMessage = CreateMessage();
            }

            _loadingUsername = username;
            _loadingEndTime = Time.time + maxTime;
            _loadingMessage.text = FormatMessage(username, "...", color);
        }

        public void CancelChatLoading()
        {
            if (_loadingMessage != null)
            {
                Destroy(_loadingMessage.gameObject);
            }

            _loadingMessage = null;
            _loadingUsername = null;
        }

        /// <summary>
        /// Shows the text a speaker has given so far; its words appear one per post frequency.
        /// </summary>
        public void PromiseMessage(string speakerName, string text, Color color, float postFrequency, float graceTime)
        {
            if (_promisedMessage != null && _promisedSpeaker != speakerName)
            {
                CompleteMessagePromise();
            }

            if (_loadingUsername == speakerName)
            {
                CancelChatLoading();
            }

            if (_promisedMessage == null)
            {
                _promisedMessage = CreateMessage();
                _shownWordCount = 0;
                _nextPostTime = Time.time;
            }

            _promisedSpeaker = speakerName;
            _promisedColor = color;
            _promisedWords = (text ?? string.Empty).Split(' ');
            _postFrequency = postFrequency;
            _graceTime = graceTime;
            _lastPromiseTime = Time.time;
            ShowPromisedMessage();
        }

        /// <summary>
        /// Shows the whole promised message at once.
        /// </summary>
        public void CompleteMessagePromise()
        {
            if (_promisedMessage == null)
            {
                return;
            }

            _shownWordCount = _promisedWords.Length;
            ShowPromisedMessage();
            _promisedMessage = null;
        }

        public void ClearChat()
        {
            CancelChatLoading();
            _promisedMessage = null;

            if (_messageContainer == null)
            {
                return;
            }

            foreach (Transform message in _messageContainer)
            {
                Destroy(message.gameObject);
            }
        }

        private void ShowPromisedMessage()
        {
            string text = string.Join(" ", _promisedWords, 0, Mathf.Min(_shownWordCount, _promisedWords.Length));
            _promisedMessage.text = FormatMessage(_promisedSpeaker, text, _promisedColor);
        }

        private TMP_Text CreateMessage()
        {
            return Instantiate(_messagePrefab, _messageContainer);
        }

        private static string FormatMessage(string username, string message, Color color)
        {
            return $"<color=#{ColorUtility.ToHtmlStringRGBA(color)}>{username}</color>: {message}";
        }

        #endregion

        #region Input

        public void EnableUserInput(bool value)
        {
            _inputField.interactable = value;
        }

        public void FocusInputField()
        {
            _inputField.Select();
        }

        public void SetInputHint(AIChatInputHint hint)
        {
            if (!(_inputField.placeholder is TMP_Text placeholder))
            {
                return;
            }

            placeholder.text = hint switch
            {
                AIChatInputHint.USAGE => _usageHint,
                AIChatInputHint.TYPING => _typingHint,
                AIChatInputHint.RECORDING => _recordingHint,
                AIChatInputHint.BUSY_CHARACTER => _busyCharacterHint,
                _ => _usageHint
            };
        }

        /// <summary>
        /// Called by the record button when the player starts pressing it.
        /// </summary>
        public void OnRecordingButtonPressed()
        {
            StartedPressingRecordingButton?.Invoke();
        }

        /// <summary>
        /// Called by the record button when the player stops pressing it.
        /// </summary>
        public void OnRecordingButtonReleased()
        {
            StoppedPressingRecordingButton?.Invoke();
        }

        private void OnInputSubmitted(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return;
            }

            _inputField.SetTextWithoutNotify(string.Empty);
            TextInputSubmitted?.Invoke(text);
        }

        #endregion
    }
}
