/*
 * Runs the player's side of a chat with one AI character, taking typed text from the message board
 * or push-to-talk voice from a microphone. SetupConversationWithAI has to run first: it stores the
 * character, registers this object as a callback receiver under the assistant id and enables the
 * record key. Each exchange takes over the conversation if another owner holds it, disables input,
 * and sends the text or recorded clip with session metadata to a streaming endpoint. Callbacks
 * then mark the exchange as started, post the transcription and, on completion, wait until the
 * character is idle before restoring input.
 */
using System;
using System.Threading;
using Cysharp.Threading.Tasks;
using Echo.AI;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using Utilities.Audio;
using Microphone = Utilities.Audio.Microphone;
using Debug = UnityEngine.Debug;
using Echo.Shared.Settings;

namespace Echo.Shared.AI
{
    public class StandalonePlayerConversationBehaviour : MonoBehaviour, IPlayerConversationBehaviour, IDialogueTranscriptionReceiver
    {
        [Header("References")]
        [SerializeField] private AIChatMessageBoard _messageBoard;
        [SerializeField] private EditorUserLogin _login;

        [Header("Conversation")]
        [SerializeField] private InputAction _recordAction;

        [Header("Chat")]
        [Tooltip("The distance at which the AI character can talk to the player")]
        [SerializeField] private ChatUser _user;

        /// <summary>
        /// Null until SetupConversationWithAI runs; the text, voice and exchange-end paths
        /// dereference it without a check.
        /// </summary>
        private AICharacterComponent _aiConversingWith;
        private string _currentRecordingDevice;

        /// <summary>
        /// Set by OnExchangeStarted and cleared when an exchange ends or is cancelled; while it is
        /// set, the record key cannot start a new recording.
        /// </summary>
        private bool _isWaitingForResponse;
        private bool _inConversation;
        /// <summary>
        /// True only while StartRecordingAsync is being awaited, so releasing the key stops a
        /// recording only if one is running.
        /// </summary>
        private bool _isRecording;
        
        private IAIDataProvider _aiDataProvider;

        /// <summary>
        /// These wrappers are created once in Start and launched with Start(token) for each
        /// exchange.
        /// </summary>
        private ManagedUniTask _awaitingExchangeEnd;
        private ManagedUniTask _recordingAndExchanging;
        private ManagedUniTask<string> _textingAndExchanging;
        
        /// <summary>
        /// Remembered from OnExchangeStarted so that the end of the exchange refocuses the text
        /// field only after a typed message.
        /// </summary>
        private MessageType _userMessageType;

        public Transform EyesTransform => null;
        /// <summary>
        /// While the board's text field has focus, the record key is ignored, so typing cannot
        /// start a recording.
        /// </summary>
        public bool IsInputtingText => _messageBoard.HasFocusInUI;

        #region Unity methods
        private void OnEnable()
        {
            _recordAction.Enable();
        }

        private void OnDisable()
        {
            _recordAction.Disable();
        }

        private void Awake()
        {
            // Passing true also searches inactive children; resolving the provider in Awake makes
            // it available before any exchange reads its key.
            _aiDataProvider = TaggedGameObjects.AI.GetComponentInChildren<IAIDataProvider>(true);
        }

        private void Start()
        {
            _messageBoard.StartedPressingRecordingButton += OnRecordingStart;
            _messageBoard.StoppedPressingRecordingButton += OnRecordingStop;
            _messageBoard.TextAddedFromUserInput += OnTextAddedFromUserInput;

            _awaitingExchangeEnd = ManagedUniTask.FromFunction(AwaitExchangeEnding);
            _recordingAndExchanging = ManagedUniTask.FromFunction(RecordAndExchangeSpeechAsync);
            _textingAndExchanging = ManagedUniTask<string>.FromFunction(TextingAndExchangingSpeechAsync);
        }
        private void OnDestroy()
        {
            // Only a character set up through SetupConversationWithAI was registered, so
            // deregistration is skipped otherwise.
            if (_aiConversingWith != null)
            {
                AICharacterAPI.RemoveCallbackReceiver<StandalonePlayerConversationBehaviour>(_aiConversingWith.SessionData.assistantId, this);
            }

            _messageBoard.TextAddedFromUserInput -= OnTextAddedFromUserInput;
        }

        private void Update()
        {
            CheckForVerbalConversationStart();
        }

        private void CheckForVerbalConversationStart()
        {
            // Key input counts only after a conversation is set up and while no text is being
            // typed.
            if (!_inConversation || IsInputtingText) return;

            // Example: pressing the key while a reply is pending does nothing; releasing it after
            // a recording has started stops that recording.
            if (_recordAction.WasPressedThisFrame() && !_isRecording && !_isWaitingForResponse)
            {
                OnRecordingStart();
            }
            else if (_recordAction.WasReleasedThisFrame() && _isRecording)
            {
                OnRecordingStop();
            }
        }

        private void OnRecordingStart()
        {
            StartVerbalConversation();
        }

        private void OnRecordingStop()
        {
            // Ending the recording completes the StartRecordingAsync await in
            // RecordAndExchangeSpeechAsync, which then sends the clip, or cancels if no clip was
            // returned.
            RecordingManager.EndRecording();
        }
        #endregion

        #region API
        public void SetupConversationWithAI(AICharacterComponent component)
        {
            _aiConversingWith = component;
            _aiConversingWith.StartConversation(this);
            // Registration is keyed by the assistant id, the same id OnDestroy uses to remove this
            // receiver.
            AICharacterAPI.AddCallbackReceiver<StandalonePlayerConversationBehaviour>(_aiConversingWith.SessionData.assistantId, this);
            _inConversation = true;
        }
        
        public void OnExchangeStarted(MessageType messageType)
        {
            _userMessageType = messageType;
            _isWaitingForResponse = true;
        }
        
        public void OnAudioMessageTranscriptionReceived(string text)
        {
            _messageBoard.PostMessageAsPlayer(_user, text);
            _messageBoard.SetInputHint(AIChatInputHint.BUSY_CHARACTER);
        }

        public void OnExchangeCompleted()
        {
            // The wait is tied to this object's lifetime, so destroying the object cancels it.
            _awaitingExchangeEnd.Start(destroyCancellationToken);
        }
        #endregion

        #region Local helpers
        private void StartVerbalConversation()
        {
            // Ownership is settled before any UI change, so a character that is busy or changing
            // owner leaves the board as it was.
            if (_aiConversingWith.IsChangingOwner)
            {
                return;
            }
            
            if (!_aiConversingWith.IsOwnedByMe())
            {
                if (!_aiConversingWith.CanTakeOverConversation())
                {
                    _messageBoard.SetInputHint(AIChatInputHint.BUSY_CHARACTER);
                    Debug.LogWarning("Failed to take over the conversation. We need to give feedback to the player.");
                    return;
                }
                
                _aiConversingWith.TakeOverConversation();
            }
            
            // With no microphone, the method returns after any takeover but before the pending
            // message appears or recording starts.
            if (GetMicrophoneDevices().Length == 0)
            {
                Debug.Log("Cannot exchange speech, no audio devices found.");
                return;
            }

            Debug.Log("[PlayerConversation behaviour] Starting verbal exchange.");

            // Shows a pending player message, which OnVoiceExchangeCanceled removes if the
            // exchange fails.
            _messageBoard.LoadMessageAsPlayer(_user, true);
            _messageBoard.EnableUserInput(false);
            _messageBoard.SetInputHint(AIChatInputHint.RECORDING);
            
            _recordingAndExchanging.Start(destroyCancellationToken);
        }

        private void OnTextAddedFromUserInput(string text)
        {
            if (!_aiConversingWith.IsOwnedByMe())
            {
                if (!_aiConversingWith.CanTakeOverConversation())
                {
                    _messageBoard.SetInputHint(AIChatInputHint.BUSY_CHARACTER);
                    Debug.LogWarning("Failed to take over the conversation. We need to give feedback to the player.");
                    return;
                }

                _aiConversingWith.TakeOverConversation();
            }
            
            Debug.Log("[PlayerConversation behaviour] Starting textual exchange.");
            
            // Typed text is posted right away, whereas voice text appears only through
            // OnAudioMessageTranscriptionReceived.
            _messageBoard.PostMessageAsPlayer(_user, text);
            _messageBoard.EnableUserInput(false);
            _messageBoard.SetInputHint(AIChatInputHint.BUSY_CHARACTER);
            
            _textingAndExchanging.Start(text, destroyCancellationToken);
        }

        /// <summary>
        /// On success, input stays disabled until OnExchangeCompleted starts AwaitExchangeEnding;
        /// on failure, the input, hint and waiting flag are restored here.
        /// </summary>
        private async UniTask TextingAndExchangingSpeechAsync(string text, CancellationToken cancellationToken)
        {
            try
            {
                var sessionData = _aiConversingWith.SessionData;
                var metadata = new JObject
                {
                    ["api_key"] = _aiDataProvider.AzureGPT4Configuration.ApiKey,
                    ["thread_id"] = sessionData.threadId,
                    ["assistant_id"] = sessionData.assistantId,
                    ["voice_id"] = sessionData.voiceId,
                    ["language"] = sessionData.language
                };

                // The route is appended directly to streaming_api_url, so that base URL has to end
                // with its separator.
                await AICharacterAPI.CreateDialogueAsync($"{_login.streaming_api_url}thread_run/text", text, metadata, cancellationToken);
            }
            catch (Exception e)
            {
                Debug.LogError($"Exception occurred during text exchange: {e.Message}.");
                _messageBoard.EnableUserInput(true);
                _messageBoard.SetInputHint(AIChatInputHint.USAGE);
                _isWaitingForResponse = false;
            }
        }

        private async UniTask RecordAndExchangeSpeechAsync(CancellationToken cancellationToken)
        {
            try
            {
                _isRecording = true;
                var (_, clip) = await RecordingManager.StartRecordingAsync<PCMEncoder>(cancellationToken: cancellationToken).AsUniTask();
                _isRecording = false;

                // A null clip is handled the same way as a cancellation.
                if (clip == null)
                {
                    await OnVoiceExchangeCanceled();
                    return;
                }

                var sessionData = _aiConversingWith.SessionData;
                var metadata = new JObject
                {
                    ["api_key"] = _aiDataProvider.AzureGPT4Configuration.ApiKey,
                    ["thread_id"] = sessionData.threadId,
                    ["assistant_id"] = sessionData.assistantId,
                    ["voice_id"] = sessionData.voiceId,
                    ["language"] = sessionData.language
                };
                
                await AICharacterAPI.CreateDialogueAsync($"{_login.streaming_api_url}thread_run/audio", clip, metadata, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                // Cancellation through the token and any other failure both end in
                // OnVoiceExchangeCanceled, which removes the pending message and may ask for a
                // fallback reply.
                await OnVoiceExchangeCanceled();
            }
            catch (Exception e)
            {
                Debug.LogError($"Exception occurred during voice exchange: {e.Message}.");
                await OnVoiceExchangeCanceled();
            }
        }

        private async UniTask OnVoiceExchangeCanceled()
        {
            Debug.Log("Cancelling voice exchange.");
            _messageBoard.CancelMessageLoad(true);

            try
            {
                // A timeout reply is requested only if the character is not already handling
                // incoming data, so no second response competes with one in progress.
                var isCharacterBusy = _aiConversingWith.ConversationBehaviour.IsProcessingIncomingConversationData;
                if (isCharacterBusy)
                {
                    Debug.Log("Character was busy, waiting for it to finish...");
                }
                else
                {
                    Debug.Log("Character not busy, sending timeout response...");
                    await _aiConversingWith.RequestGenericResponseAsync(GenericAIResponseType.TIMEOUT);
                }

                // If an exchange end is already being awaited, this waits for it to finish before
                // the flag is cleared.
                if (_awaitingExchangeEnd.IsActive)
                {
                    await _awaitingExchangeEnd.WaitForCompletionAsync();
                }
            }
            catch (Exception e)
            {
                Debug.LogError($"Exception occurred during voice exchange cancellation: {e.Message}.");
            }

            // This runs even when the steps above throw, so a failure there still frees the record
            // key.
            _isWaitingForResponse = false;
        }

        private async UniTask AwaitExchangeEnding(CancellationToken cancellationToken)
        {
            try
            {
                // Checks once per Update until the character stops being busy, then restores the
                // board.
                await UniTask.WaitUntil(_aiConversingWith, ai => !ai.IsBusy, PlayerLoopTiming.Update,
                destroyCancellationToken);
            }
            catch (Exception e)
            {
                Debug.LogError($"Exception occurred while waiting for exchange to end: {e.Message}.");
                return;
            }
            
            Debug.Log("[PlayerConversation behaviour] Ending exchange.");

            _messageBoard.EnableUserInput(true);
            _messageBoard.SetInputHint(AIChatInputHint.USAGE);

            // Example: after a typed message, the text field regains focus for the next one; after
            // a voice message, focus is left unchanged.
            if (_userMessageType == MessageType.TEXT)
            {
                _messageBoard.FocusUserInput();
            }

            _isWaitingForResponse = false;
        }

        private string[] GetMicrophoneDevices()
        {
            // An empty array makes StartVerbalConversation return before recording.
            return Microphone.devices;
        }
        #endregion
    }
}
