/*
 * Drives an AI character's side of a chat conversation. It takes the streamed text, audio and
 * action callbacks for each exchange, posts the text to a shared message board, and plays audio
 * clips back to back while a Talk animator flag is set. It also steers the eyes component's
 * affinity settings. When no reply content arrives within a growing wait, it plays a pre-generated
 * late-reaction clip, and reply text, audio and action feedback that arrive during that clip are
 * held back until it ends. The generic clips are localized into the session language, voiced once
 * per voice id and cached in a static table shared by every instance. Awake finds the providers
 * and Start builds the cancellable task wrappers; OnInitialize must then run with the skin before
 * conversation callbacks arrive, because it assigns the animator, audio source, eyes and message
 * board they use.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Cysharp.Threading.Tasks;
using Echo.Scenario;
using Echo.Shared;
using Echo.Shared.AI;
using UnityEngine;
using Settings = UnityEngine.Localization.Settings;

namespace Echo.AI
{
    /// <summary>
    /// Implements IDialogueCallbackReceiver so that, once registered with AICharacterAPI for the
    /// session's assistant id in OnConversationStart, it receives the exchange callbacks below
    /// until OnConversationEnd removes it.
    /// </summary>
    public class AIConversationBehaviour : MonoBehaviour, IAICharacterBehaviour, IDialogueCallbackReceiver
    {
        /// <summary>
        /// Hashed once, so the SetBool calls in ProcessIncomingAudioStreamAsync do not hash the
        /// parameter name on every call.
        /// </summary>
        protected static readonly int TalkAnimationId = Animator.StringToHash("Talk");

        /// <summary>
        /// Static cache keyed by voice id only, so all characters using the same voice share one
        /// list of clips, in the language of the session that loaded them first.
        /// InitializeVoiceAsync skips loading once the key exists.
        /// </summary>
        private static readonly Dictionary<string, List<GenericAIResponse>> _genericResponses =
            new Dictionary<string, List<GenericAIResponse>>();

        protected AICharacterComponent _characterComponent;
        /// <summary>
        /// Assigned in InitializeChat; IsBusy and IsProcessingIncomingConversationData read it, so
        /// they need OnInitialize to have run first.
        /// </summary>
        protected IAIChatMessageBoard _messageBoard;
        /// <summary>
        /// Eye affinity applied while reply audio streams (see
        /// OnInitialPartialAudioResponseProcessed); the eyes' own values are put back in
        /// OnExchangeCompleted and OnStopBehaviour.
        /// </summary>
        [Header("Settings")] [SerializeField]
        [Tooltip("The affinity percentage during a conversation.")]
        private float _affinityPercentage = 0.85f;

        /// <summary>
        /// Applied together with _affinityPercentage, and only when the skin has an eyes component.
        /// </summary>
        [SerializeField] [Tooltip("The timer range for affinity percentage during a conversation.")]
        private Vector2 _affinityTimerRange = new Vector2(1f, 3f);

        private IAIDataProvider _aiDataProvider;
        private IPlatformDataProvider _platformDataProvider;
        private IScenarioDataProvider _scenarioDataProvider;

        protected AudioSource _audioSource;
        protected Animator _animator;
        protected Optional<global::CrazyMinnow.SALSA.Eyes> _eyes;

        /// <summary>
        /// Captured from the eyes in InitializeEyes before any conversation values are written, so
        /// they hold the skin's own settings for restoring.
        /// </summary>
        private float _defaultAffinityPercentage;
        private Vector2 _defaultAffinityTimerRange;
        private ManagedUniTask _audioStreaming;
        private ManagedUniTask _postingPartialTextDelayed;

        /// <summary>
        /// Only assigned by InitializeVoice, for the explore and dev environment app types with
        /// valid session data; otherwise it keeps its default value.
        /// </summary>
        private ManagedUniTask<AICharacterSessionData> _voiceInitialization;
        /// <summary>
        /// The late-reaction timer: restarted at each exchange start, and cancelled with its wait
        /// reset as soon as reply text, audio or an action request arrives.
        /// </summary>
        private ManagedUniTask _awaitingOfLateReactionFeedback;
        private ManagedUniTask _givingInteractionLimitReachedFeedback;
        private ManagedUniTask _givingPresentationSetupFeedback;
        /// <summary>
        /// The Delayed variants are used when an action request arrives while the late-reaction
        /// clip plays: they wait for it to end, pause, then run the plain variant.
        /// </summary>
        private ManagedUniTask _givingPresentationSetupFeedbackDelayed;
        private ManagedUniTask _givingEmailSetupFeedback;
        private ManagedUniTask _givingEmailSetupFeedbackDelayed;
        private ManagedUniTask _givingWebSearchSetupFeedback;
        private ManagedUniTask _givingWebSearchSetupFeedbackDelayed;
        /// <summary>
        /// Set false on user input or a received transcription. It stays false until
        /// OnCompleteTextReceived or OnStopBehaviour marks the reply text as fully received.
        /// PostPartialTextWithDelayAsync reads it to decide whether its last queued piece closes
        /// the message.
        /// </summary>
        private bool _responseTextProcessed = true;

        /// <summary>
        /// Reply audio chunks in arrival order, drained one clip at a time by
        /// ProcessIncomingAudioStreamAsync.
        /// </summary>
        protected readonly Queue<AudioClip> _audioStreamQueue = new Queue<AudioClip>();
        /// <summary>
        /// Partial text held back while the late-reaction clip plays, or while earlier held pieces
        /// are still being posted, so the text keeps its order.
        /// </summary>
        private readonly Queue<string> _delayedPartialTextQueue = new Queue<string>();
        /// <summary>
        /// Current late-reaction wait in seconds. It grows by one each time the timer fires, up to
        /// the maximum. It returns to the minimum whenever reply content arrives first or the timer
        /// is cancelled by conversation end or stop.
        /// </summary>
        private float _lateReactionAwaitTime = MIN_SHORT_LATE_REACTION_AWAIT_TIME;

        private const float MIN_SHORT_LATE_REACTION_AWAIT_TIME = 6f;
        private const float MAX_SHORT_LATE_REACTION_AWAIT_TIME = 9f;
        /// <summary>
        /// With these values the wait runs 6, 7, 8, 9, 9 seconds over consecutive exchanges whose
        /// timer fires.
        /// </summary>
        private const float LATE_REACTION_AWAIT_TIME_INCREMENT = 1f;

        /// <summary>
        /// Pause after each generic clip and before delayed setup feedback; Mathf.RoundToInt(1000 *
        /// 1.25) gives 1250 ms.
        /// </summary>
        protected const float NATURAL_VOICE_PAUSE_SECONDS = 1.25f;

        /// <summary>
        /// Per-instance bounds copied from the constants; every reset uses the minimum, and the cap
        /// in SendLateResponseAfterAwaitAsync uses the maximum.
        /// </summary>
        private float _minLateReactionAwaitTime = MIN_SHORT_LATE_REACTION_AWAIT_TIME;
        private float _maxLateReactionAwaitTime = MAX_SHORT_LATE_REACTION_AWAIT_TIME;

        public float AffinityPercentage => _affinityPercentage;
        public Vector2 AffinityTimerRange => _affinityTimerRange;

        /// <summary>
        /// True while anything for the current exchange is still pending. That covers voice
        /// loading, the late-reaction timer or clip, audio playback, held-back or board-pending
        /// partial text, reply text not yet complete, and an exchange not yet completed.
        /// </summary>
        public bool IsBusy => _voiceInitialization.IsActive
                              || _awaitingOfLateReactionFeedback.IsActive
                              || givingOfLateReactionFeedback.IsActive
                              || _audioStreaming.IsActive
                              || _postingPartialTextDelayed.IsActive
                              || _messageBoard.HasPendingPartialText
                              || !_responseTextProcessed
                              || !CompleteResponseProcessed;

        public bool IsInitializing => _voiceInitialization.IsActive;

        /// <summary>
        /// Narrower than IsBusy: only output still being played or posted, without the timer, voice
        /// loading or the completion flags.
        /// </summary>
        public bool IsProcessingIncomingConversationData
            => givingOfLateReactionFeedback.IsActive
               || _audioStreaming.IsActive
               || _postingPartialTextDelayed.IsActive
               || _messageBoard.HasPendingPartialText;
               
        public ChatUser ChatUser { get; private set; }

        /// <summary>
        /// Set false by OnExchangeStarted and true by OnExchangeCompleted or OnStopBehaviour. The
        /// audio loop keeps running while it is false, even with an empty queue, so gaps between
        /// audio chunks do not end the Talk animation.
        /// </summary>
        public bool CompleteResponseProcessed { get; private set; } = true;


        /// <summary>
        /// True while any immediate or delayed action setup feedback task is running.
        /// </summary>
        public bool GivingActionSetupFeedback
            => _givingPresentationSetupFeedback.IsActive
               || _givingPresentationSetupFeedbackDelayed.IsActive
               || _givingEmailSetupFeedback.IsActive
               || _givingEmailSetupFeedbackDelayed.IsActive
               || _givingWebSearchSetupFeedback.IsActive
               || _givingWebSearchSetupFeedbackDelayed.IsActive;

        protected IScenarioDataProvider scenarioDataProvider
        {
            get
            {
                // Looked up lazily on first use and cached; the lookup repeats only while the
                // result is still null.
                if (_scenarioDataProvider == null)
                {
                    _scenarioDataProvider = TaggedGameObjects.Provider.GetComponent<IScenarioDataProvider>(true);
                }

                return _scenarioDataProvider;
            }
        }

        /// <summary>
        /// Plays the late-reaction clip; text posting, audio streaming and delayed setup feedback
        /// all wait for it to finish before they proceed.
        /// </summary>
        protected ManagedUniTask<GenericAIResponseType> givingOfLateReactionFeedback { get; private set; }

        /// <summary>
        /// Runs before Start and OnInitialize, so the character component and providers are ready
        /// when those need them.
        /// </summary>
        protected virtual void Awake()
        {
            _characterComponent = GetComponent<AICharacterComponent>();
            _aiDataProvider = TaggedGameObjects.AI.GetComponent<IAIDataProvider>(true);
            _platformDataProvider = TaggedGameObjects.Provider.GetComponent<IPlatformDataProvider>(true);
        }

        private void Start()
        {
            // Each wrapper is built once here; the rest of the class only starts and cancels these
            // same wrappers.
            _audioStreaming = ManagedUniTask.FromFunction(ProcessIncomingAudioStreamAsync);
            _postingPartialTextDelayed = ManagedUniTask.FromFunction(PostPartialTextWithDelayAsync);
            _awaitingOfLateReactionFeedback = ManagedUniTask.FromFunction(SendLateResponseAfterAwaitAsync);
            _givingInteractionLimitReachedFeedback =
                ManagedUniTask.FromFunction(GiveInteractionLimitReachedFeedbackAsync);

            givingOfLateReactionFeedback
                = ManagedUniTask<GenericAIResponseType>.FromFunction(PostGenericResponseAudioWithPostDelayAsync);

            _givingPresentationSetupFeedback = ManagedUniTask.FromFunction(GivePresentationSetupFeedbackAsync);
            _givingPresentationSetupFeedbackDelayed =
                ManagedUniTask.FromFunction(GivePresentationSetupFeedbackWithDelayAsync);

            _givingEmailSetupFeedback = ManagedUniTask.FromFunction(GiveEmailSetupFeedbackAsync);
            _givingEmailSetupFeedbackDelayed =
                ManagedUniTask.FromFunction(GiveEmailSetupFeedbackWithDelayAsync);

            _givingWebSearchSetupFeedback = ManagedUniTask.FromFunction(GiveWebSearchSetupFeedbackAsync);
            _givingWebSearchSetupFeedbackDelayed =
                ManagedUniTask.FromFunction(GiveWebSearchSetupFeedbackWithDelayAsync);
        }

        /// <summary>
        /// The animator and eyes come from the skin, and the audio source from the character
        /// component. InitializeChat must run before any conversation callback, since they all post
        /// to the board it fetches.
        /// </summary>
        public void OnInitialize(GameObject skin)
        {
            _animator = skin.GetComponent<Animator>();
            _audioSource = _characterComponent.LocalAudioSource;

            InitializeEyes(skin);
            InitializeChat();
            InitializeVoice();
        }

        /// <summary>
        /// Binds the board's viewer to this AI user and the session language, and points the eyes
        /// at the player only when this client owns the character. It then registers for dialogue
        /// callbacks under the session's assistant id.
        /// </summary>
        public void OnConversationStart(IPlayerConversationBehaviour player)
        {
            Debug.Log($"[{name}.{nameof(AIConversationBehaviour)}] Conversation started");
            var language = _characterComponent.SessionData.language;
            _messageBoard.Viewer.SetAIUser(ChatUser, language);
            // Removed again in OnConversationEnd, so typed text only reaches this character during
            // its own conversation.
            _messageBoard.TextAddedFromUserInput += OnTextAddedFromUserInput;

            if (_characterComponent.IsOwnedByMe() && _eyes.HasValue)
            {
                _eyes.Value.lookTarget = player.EyesTransform;
            }

            AICharacterAPI.AddCallbackReceiver(_characterComponent.SessionData.assistantId, this);
        }

        /// <summary>
        /// Undoes OnConversationStart. A late-reaction timer still waiting is cancelled and reset,
        /// but other running tasks keep going until OnStopBehaviour.
        /// </summary>
        public void OnConversationEnd()
        {
            Debug.Log($"[{name}.{nameof(AIConversationBehaviour)}] Conversation ended");

            _messageBoard.Viewer.SetAIUser(null, null);
            _messageBoard.TextAddedFromUserInput -= OnTextAddedFromUserInput;

            if (_characterComponent.IsOwnedByMe() && _eyes.HasValue)
            {
                _eyes.Value.lookTarget = null;
            }

            if (_awaitingOfLateReactionFeedback.IsActive)
            {
                _awaitingOfLateReactionFeedback.CancelIfActive();
                _lateReactionAwaitTime = _minLateReactionAwaitTime;
            }

            AICharacterAPI.RemoveCallbackReceiver(_characterComponent.SessionData.assistantId, this);
        }

        /// <summary>
        /// Cancels every task, restores the eyes' own affinity values and resets both completion
        /// flags and both queues, so IsBusy can turn false at once. Stop cuts any clip still
        /// sounding.
        /// </summary>
        public void OnStopBehaviour()
        {
            _voiceInitialization.CancelIfActive();
            givingOfLateReactionFeedback.CancelIfActive();
            _audioStreaming.CancelIfActive();
            _postingPartialTextDelayed.CancelIfActive();
            _givingInteractionLimitReachedFeedback.CancelIfActive();
            _givingPresentationSetupFeedback.CancelIfActive();
            _givingPresentationSetupFeedbackDelayed.CancelIfActive();
            _givingEmailSetupFeedback.CancelIfActive();
            _givingEmailSetupFeedbackDelayed.CancelIfActive();
            _givingWebSearchSetupFeedback.CancelIfActive();
            _givingWebSearchSetupFeedbackDelayed.CancelIfActive();
            // CancelIfActive reports whether the timer was running, and only then is the wait
            // reset.
            if (_awaitingOfLateReactionFeedback.CancelIfActive())
            {
                _lateReactionAwaitTime = _minLateReactionAwaitTime;
            }

            if (_eyes.HasValue)
            {
                _eyes.Value.affinityPercentage = _defaultAffinityPercentage;
                _eyes.Value.affinityTimerRange = _defaultAffinityTimerRange;
            }

            _responseTextProcessed = true;
            CompleteResponseProcessed = true;
            _delayedPartialTextQueue.Clear();
            _audioStreamQueue.Clear();
            _audioSource.Stop();
        }

        /// <summary>
        /// Handles text the local user typed. Input is ignored while the scenario forbids
        /// interaction or ownership is changing, and when another client owns the character and it
        /// cannot be taken over.
        /// </summary>
        private void OnTextAddedFromUserInput(string text)
        {
            if (!scenarioDataProvider.CanInteractWithScenario() || _characterComponent.IsChangingOwner)
            {
                return;
            }

            if (!_characterComponent.IsOwnedByMe() && !_characterComponent.CanTakeOverConversation())
            {
                return;
            }

            // At the daily limit the limit feedback replaces the reply. Otherwise the AI reply is
            // loaded on the board and the reply text is marked pending, so IsBusy stays true until
            // OnCompleteTextReceived.
            if (_aiDataProvider.GetHasReachedDailyAIInteractionLimit())
            {
                OnInteractionLimitReached();
            }
            else
            {
                _messageBoard.LoadMessage(ChatUser, null, true);
                _responseTextProcessed = false;
            }

            // Eye affinity is turned off in both branches, including when the limit was reached.
            if (_eyes.HasValue)
            {
                _eyes.Value.useAffinity = false;
            }
        }

        public void OnInteractionLimitReached()
        {
            // Tied to destroyCancellationToken, so destroying the object cancels it;
            // OnStopBehaviour cancels it as well.
            _givingInteractionLimitReachedFeedback.Start(destroyCancellationToken);
        }

        // IDialogueCallbackReceiver interface implementation

        public void OnExchangeStarted(MessageType messageType)
        {
            // Marks the exchange incomplete and restarts the late-reaction timer with the current
            // wait. Cancelling first means a timer left from a previous exchange cannot fire early
            // for this one.
            CompleteResponseProcessed = false;
            _awaitingOfLateReactionFeedback.CancelIfActive();
            _awaitingOfLateReactionFeedback.Start(destroyCancellationToken);
        }
        
        public void OnAudioMessageTranscriptionReceived(string text)
        {
            // Callbacks arriving after the character stopped are ignored, here and in the other
            // dialogue handlers.
            if (_characterComponent.State == AICharacterState.STOPPED)
            {
                return;
            }
            
            // A transcription of the user's voice message means a reply is coming, so the reply
            // text is marked pending.
            _responseTextProcessed = false;
        }

        public void OnPartialTextReceived(string partialText)
        {
            if (_characterComponent.State == AICharacterState.STOPPED)
            {
                return;
            }

            // While the late-reaction clip plays, or held pieces are still being posted, new text
            // joins the queue behind them so pieces stay in arrival order. The posting task is
            // started only if it is not already draining the queue.
            if (givingOfLateReactionFeedback.IsActive || _postingPartialTextDelayed.IsActive)
            {
                _delayedPartialTextQueue.Enqueue(partialText);
                if (!_postingPartialTextDelayed.IsActive)
                {
                    _postingPartialTextDelayed.Start(destroyCancellationToken);
                }
            }
            else
            {
                // Otherwise this is live reply content, so a waiting timer is cancelled and reset
                // before the piece is posted straight away.
                if (_awaitingOfLateReactionFeedback.IsActive)
                {
                    _awaitingOfLateReactionFeedback.CancelIfActive();
                    _lateReactionAwaitTime = _minLateReactionAwaitTime;
                }

                _messageBoard.PostPartialMessageAsAI(ChatUser, partialText);
            }
        }

        public void OnPartialAudioReceived(AudioClip partialClip)
        {
            if (_characterComponent.State == AICharacterState.STOPPED)
            {
                return;
            }

            // Every chunk is queued. When no streaming task runs, the chunk is the first of a
            // stream and also starts playback through OnInitialPartialAudioResponseProcessed.
            _audioStreamQueue.Enqueue(partialClip);
            if (!_audioStreaming.IsActive)
            {
                OnInitialPartialAudioResponseProcessed();
            }
        }

        /// <summary>
        /// Expects data shaped like {"calls": [{"name": ...}, ...]}. Only the first call's name is
        /// used, and names matching none of the three character functions are ignored.
        /// </summary>
        public void OnActionRequestReceived(Newtonsoft.Json.Linq.JObject data)
        {
            if (_characterComponent.State == AICharacterState.STOPPED)
            {
                return;
            }

            Debug.Log($"[AICharacterBehaviour] Received action data: {data}");

            if (!data.TryGetValue("calls", out var rawCalls))
            {
                Debug.LogWarning($"Could not find 'calls' in action data: {data}");
                return;
            }

            // An empty calls array, or a first entry that is not an object with a name, logs a
            // warning and returns.
            if (((Newtonsoft.Json.Linq.JArray)rawCalls).Count == 0 
                || rawCalls[0] is not Newtonsoft.Json.Linq.JObject call
                || !call.TryGetValue("name", out var name))
            {
                Debug.LogWarning($"Could not find 'name' in calls: {rawCalls}");
                return;
            }

            var functionName = name.ToString();
            if (functionName == CharacterFunction.presentation)
            {
                OnPresentationActionReceived();
            }
            else if (functionName == CharacterFunction.email)
            {
                OnEmailActionReceived();
            }
            else if (functionName == CharacterFunction.webSearch)
            {
                OnWebSearchActionReceived();
            }
        }

        /// <summary>
        /// During the late-reaction clip the delayed variant is started unless it already runs, so
        /// repeated requests give a single feedback. Otherwise a waiting timer is cancelled and
        /// reset and the feedback starts now.
        /// </summary>
        private void OnPresentationActionReceived()
        {
            if (givingOfLateReactionFeedback.IsActive)
            {
                if (!_givingPresentationSetupFeedbackDelayed.IsActive)
                {
                    _givingPresentationSetupFeedbackDelayed.Start(destroyCancellationToken);
                }

                return;
            }

            if (_awaitingOfLateReactionFeedback.IsActive)
            {
                _awaitingOfLateReactionFeedback.Cancel();
                _lateReactionAwaitTime = _minLateReactionAwaitTime;
            }

            _givingPresentationSetupFeedback.Start(destroyCancellationToken);
        }

        /// <summary>
        /// Same steps as OnPresentationActionReceived, for the email feedback.
        /// </summary>
        private void OnEmailActionReceived()
        {
            if (givingOfLateReactionFeedback.IsActive)
            {
                if (!_givingEmailSetupFeedbackDelayed.IsActive)
                {
                    _givingEmailSetupFeedbackDelayed.Start(destroyCancellationToken);
                }

                return;
            }

            if (_awaitingOfLateReactionFeedback.IsActive)
            {
                _awaitingOfLateReactionFeedback.Cancel();
                _lateReactionAwaitTime = _minLateReactionAwaitTime;
            }

            _givingEmailSetupFeedback.Start(destroyCancellationToken);
        }

        /// <summary>
        /// Same steps as OnPresentationActionReceived, for the web search feedback.
        /// </summary>
        private void OnWebSearchActionReceived()
        {
            if (givingOfLateReactionFeedback.IsActive)
            {
                if (!_givingWebSearchSetupFeedbackDelayed.IsActive)
                {
                    _givingWebSearchSetupFeedbackDelayed.Start(destroyCancellationToken);
                }

                return;
            }

            if (_awaitingOfLateReactionFeedback.IsActive)
            {
                _awaitingOfLateReactionFeedback.Cancel();
                _lateReactionAwaitTime = _minLateReactionAwaitTime;
            }

            _givingWebSearchSetupFeedback.Start(destroyCancellationToken);
        }

        public void OnCompleteTextReceived(string text)
        {
            // True when the object has no AIActionBehaviour, or has one that is not busy.
            bool IsNotActing()
            {
                if (!TryGetComponent(out AIActionBehaviour actionBehaviour))
                {
                    return true;
                }
                if (!actionBehaviour.IsBusy)
                {
                    return true;
                }
                
                return false;
            }
            
            if (_characterComponent.State == AICharacterState.STOPPED)
            {
                return;
            }

            // Do not post complete message if we are still posting partial text with delay, nor an empty one while acting
            // (the end of the run that asked for the action); the reply given while acting is posted.
            if (!_postingPartialTextDelayed.IsActive
                && (IsNotActing() || !string.IsNullOrEmpty(text)))
            {
                _messageBoard.PostPartialMessageEndAsAI(ChatUser, text);
            }

            // Marked processed even when nothing was posted here, so a running
            // PostPartialTextWithDelayAsync closes the message with its last held piece and
            // settles the board's promise.
            _responseTextProcessed = true;
        }

        /// <summary>
        /// Ends the exchange: restores the eyes' own affinity values and sets
        /// CompleteResponseProcessed. That lets the audio loop exit once its queue is empty and the
        /// last clip has finished.
        /// </summary>
        public void OnExchangeCompleted()
        {
            if (_characterComponent.State == AICharacterState.STOPPED)
            {
                return;
            }

            if (_eyes.HasValue)
            {
                _eyes.Value.affinityPercentage = _defaultAffinityPercentage;
                _eyes.Value.affinityTimerRange = _defaultAffinityTimerRange;
            }

            CompleteResponseProcessed = true;
        }

        /// <summary>
        /// Runs on the first audio chunk of a stream. Audible reply content cancels the
        /// late-reaction timer and switches the eyes to the conversation affinity settings before
        /// playback starts.
        /// </summary>
        private void OnInitialPartialAudioResponseProcessed()
        {
            if (_awaitingOfLateReactionFeedback.IsActive)
            {
                _awaitingOfLateReactionFeedback.CancelIfActive();
                _lateReactionAwaitTime = _minLateReactionAwaitTime;
            }

            if (_eyes.HasValue)
            {
                _eyes.Value.affinityPercentage = _affinityPercentage;
                _eyes.Value.affinityTimerRange = _affinityTimerRange;
            }

            _audioStreaming.Start(destroyCancellationToken);
        }

        /// <summary>
        /// Called when the timer fires. It skips the clip when the character has stopped, when
        /// reply audio is already streaming, or when the late-reaction clip for this voice is not
        /// loaded.
        /// </summary>
        private void SendLateResponse()
        {
            if (_characterComponent.State == AICharacterState.STOPPED)
            {
                return;
            }

            if (_audioStreaming.IsActive)
            {
                return;
            }

            if (!GetGenericResponse(GenericAIResponseType.LATE_REACTION).IsLoaded)
            {
                Debug.LogWarning("Late reaction could not be given because its content is not loaded.");
                return;
            }

            givingOfLateReactionFeedback.Start(destroyCancellationToken);
        }

        /// <summary>
        /// Blocks input behind a busy hint and shows and speaks the limit message in the session
        /// locale. It then posts how long until the limit resets and restores input with the usage
        /// hint.
        /// </summary>
        private async UniTask GiveInteractionLimitReachedFeedbackAsync(CancellationToken cancellationToken)
        {
            Debug.Log("[PlayerConversation behaviour] Giving interaction limit reached feedback.");
            _messageBoard.EnableUserInput(false);
            _messageBoard.SetInputHint(AIChatInputHint.BUSY_CHARACTER);

            var localeId = LocalizationUtility.IdentifierFromISO639(_characterComponent.SessionData.language);
            var sessionLocale = Settings.LocalizationSettings.AvailableLocales.GetLocale(localeId);
            var interactionLimitReachedText
                = _aiDataProvider.GetLocalizedResponseString(LocalizedAIResponse.INTERACTION_LIMIT_REACHED_RESPONSE);
            var interactionWaitTimeText
                = _aiDataProvider.GetLocalizedResponseString(LocalizedAIResponse.INTERACTION_LIMIT_WAIT_TIME_RESPONSE);
            interactionLimitReachedText.LocaleOverride = sessionLocale;
            interactionWaitTimeText.LocaleOverride = sessionLocale;

            string waitTimePrefix;
            try
            {
                // Both strings are localized before anything is posted, so a localization failure
                // posts nothing.
                var message = await interactionLimitReachedText.GetLocalizedStringAsync()
                                                               .ToUniTask(cancellationToken: cancellationToken);

                waitTimePrefix = await interactionWaitTimeText.GetLocalizedStringAsync()
                                                              .ToUniTask(cancellationToken: cancellationToken);

                _messageBoard.PostMessageAsAI(ChatUser, message);
                await PostGenericResponseAudioAsync(GenericAIResponseType.INTERACTION_LIMIT_REACHED,
                                                    cancellationToken);
            }
            catch (Exception exception)
            {
                Debug.LogWarning($"Could not give interaction limit feedback. Reason: {exception.Message}");
                return;
            }

            // Example: refresh at 14:00:00 with the clock at 11:54:30 gives 2:05:30, posted as the
            // prefix followed by "2h 5m 30s.".
            var remainingTimeUntilNextReset = _aiDataProvider.GetInteractionRefreshTime() - DateTime.Now;
            var waitTimeFeedbackText = $"{waitTimePrefix} {remainingTimeUntilNextReset.Hours}h " +
                                       $"{remainingTimeUntilNextReset.Minutes}m {remainingTimeUntilNextReset.Seconds}s.";

            _messageBoard.PostMessageAsAI(ChatUser, waitTimeFeedbackText);
            _messageBoard.EnableUserInput(true);
            _messageBoard.SetInputHint(AIChatInputHint.USAGE);
        }

        /// <summary>
        /// Blocks input behind a busy hint, then posts and speaks the presentation setup message.
        /// The locale override is applied only when localization settings exist. Exceptions,
        /// including cancellation of the localization await, are caught and logged as warnings. The
        /// email and web search methods below follow the same steps with their own strings and
        /// clips.
        /// </summary>
        private async UniTask GivePresentationSetupFeedbackAsync(CancellationToken cancellationToken)
        {
            Debug.Log("[PlayerConversation behaviour] Giving presentation setup feedback.");
            _messageBoard.EnableUserInput(false);
            _messageBoard.SetInputHint(AIChatInputHint.BUSY_CHARACTER);

            var presentationSetupText
                = _aiDataProvider.GetLocalizedResponseString(LocalizedAIResponse.PRESENTATION_SETUP_RESPONSE);

            if (Settings.LocalizationSettings.HasSettings)
            {
                var localeId = LocalizationUtility.IdentifierFromISO639(_characterComponent.SessionData.language);
                var sessionLocale = Settings.LocalizationSettings.AvailableLocales.GetLocale(localeId);
                presentationSetupText.LocaleOverride = sessionLocale;
            }

            try
            {
                var message = await presentationSetupText.GetLocalizedStringAsync()
                                                         .ToUniTask(cancellationToken: cancellationToken);

                _messageBoard.PostMessageAsAI(ChatUser, message);
                await PostGenericResponseAudioAsync(GenericAIResponseType.PRESENTATION_SETUP, cancellationToken);
            }
            catch (Exception exception)
            {
                Debug.LogWarning($"Could not give presentation setup feedback. Reason: {exception.Message}");
            }
        }

        private async UniTask GiveEmailSetupFeedbackAsync(CancellationToken cancellationToken)
        {
            Debug.Log("[PlayerConversation behaviour] Giving email setup feedback.");
            _messageBoard.EnableUserInput(false);
            _messageBoard.SetInputHint(AIChatInputHint.BUSY_CHARACTER);

            var mailPreparationText
                = _aiDataProvider.GetLocalizedResponseString(LocalizedAIResponse.MAIL_PREPARATION_REPSONSE);

            if (Settings.LocalizationSettings.HasSettings)
            {
                var localeId = LocalizationUtility.IdentifierFromISO639(_characterComponent.SessionData.language);
                var sessionLocale = Settings.LocalizationSettings.AvailableLocales.GetLocale(localeId);
                mailPreparationText.LocaleOverride = sessionLocale;
            }

            try
            {
                var message = await mailPreparationText.GetLocalizedStringAsync()
                                                       .ToUniTask(cancellationToken: cancellationToken);

                _messageBoard.PostMessageAsAI(ChatUser, message);
                await PostGenericResponseAudioAsync(GenericAIResponseType.MAIL_PREPARATION, cancellationToken);
            }
            catch (Exception exception)
            {
                Debug.LogWarning($"Could not give email setup feedback. Reason: {exception.Message}");
            }
        }

        private async UniTask GiveWebSearchSetupFeedbackAsync(CancellationToken cancellationToken)
        {
            Debug.Log("[PlayerConversation behaviour] Giving web search setup feedback.");
            _messageBoard.EnableUserInput(false);
            _messageBoard.SetInputHint(AIChatInputHint.BUSY_CHARACTER);

            var webSearchPreparationText
                = _aiDataProvider.GetLocalizedResponseString(LocalizedAIResponse.WEB_SEARCH_PREPARATION_RESPONSE);

            if (Settings.LocalizationSettings.HasSettings)
            {
                var localeId = LocalizationUtility.IdentifierFromISO639(_characterComponent.SessionData.language);
                var sessionLocale = Settings.LocalizationSettings.AvailableLocales.GetLocale(localeId);
                webSearchPreparationText.LocaleOverride = sessionLocale;
            }

            try
            {
                var message = await webSearchPreparationText.GetLocalizedStringAsync()
                                                            .ToUniTask(cancellationToken: cancellationToken);

                _messageBoard.PostMessageAsAI(ChatUser, message);
                await PostGenericResponseAudioAsync(GenericAIResponseType.WEB_SEARCH_PREPARATION,
                                                    cancellationToken);
            }
            catch (Exception exception)
            {
                Debug.LogWarning($"Could not give web search setup feedback. Reason: {exception.Message}");
            }
        }

        /// <summary>
        /// Drains held partial text after the late-reaction clip ends, posting one piece per frame.
        /// Pieces arriving meanwhile are queued by OnPartialTextReceived and handled in this same
        /// loop.
        /// </summary>
        private async UniTask PostPartialTextWithDelayAsync(CancellationToken cancellationToken)
        {
            while (givingOfLateReactionFeedback.IsActive)
            {
                await UniTask.Yield();
                if (cancellationToken.IsCancellationRequested)
                {
                    return;
                }
            }

            var postedPartialMessageEnd = false;
            while (_delayedPartialTextQueue.Count != 0)
            {
                var partialText = _delayedPartialTextQueue.Dequeue();

                // The last piece in the queue closes the message only once the complete text has
                // arrived, and at most once. Example: with the queue "Hel", "lo" and the reply
                // complete, "Hel" is posted as partial and "lo" as the end.
                if (_delayedPartialTextQueue.Count == 0 && _responseTextProcessed && !postedPartialMessageEnd)
                {
                    _messageBoard.PostPartialMessageEndAsAI(ChatUser, partialText);
                    postedPartialMessageEnd = true;
                }
                else
                {
                    _messageBoard.PostPartialMessageAsAI(ChatUser, partialText);
                }

                await UniTask.Yield();
                if (cancellationToken.IsCancellationRequested)
                {
                    return;
                }
            }

            // When the reply text is complete, the board's message promise is settled here;
            // otherwise it is left open.
            if (_responseTextProcessed)
            {
                _messageBoard.CompleteMessagePromiseIfPossible();
            }
        }

        /// <summary>
        /// Waits for the late-reaction task, pauses 1250 ms, then gives the presentation feedback.
        /// Because the late-reaction task already ends with two 1250 ms pauses, the feedback starts
        /// about 3.75 s after that clip stops sounding.
        /// </summary>
        private async UniTask GivePresentationSetupFeedbackWithDelayAsync(CancellationToken cancellationToken)
        {
            while (givingOfLateReactionFeedback.IsActive)
            {
                await UniTask.Yield();
                if (cancellationToken.IsCancellationRequested)
                {
                    return;
                }
            }

            try
            {
                await UniTask.Delay(
                    millisecondsDelay: Mathf.RoundToInt(1000 * NATURAL_VOICE_PAUSE_SECONDS),
                    delayTiming: PlayerLoopTiming.Update,
                    cancellationToken: cancellationToken);
            }
            catch (Exception)
            {
                Debug.LogError("Exception occurred during natural voice pause delay.");
                return;
            }

            await GivePresentationSetupFeedbackAsync(cancellationToken);
        }

        /// <summary>
        /// Same wait and pause as the presentation variant, then the email feedback.
        /// </summary>
        private async UniTask GiveEmailSetupFeedbackWithDelayAsync(CancellationToken cancellationToken)
        {
            while (givingOfLateReactionFeedback.IsActive)
            {
                await UniTask.Yield();
                if (cancellationToken.IsCancellationRequested)
                {
                    return;
                }
            }

            try
            {
                await UniTask.Delay(
                    millisecondsDelay: Mathf.RoundToInt(1000 * NATURAL_VOICE_PAUSE_SECONDS),
                    delayTiming: PlayerLoopTiming.Update,
                    cancellationToken: cancellationToken);
            }
            catch (Exception)
            {
                Debug.LogError("Exception occurred during natural voice pause delay.");
                return;
            }

            await GiveEmailSetupFeedbackAsync(cancellationToken);
        }

        /// <summary>
        /// Same wait and pause as the presentation variant, then the web search feedback.
        /// </summary>
        private async UniTask GiveWebSearchSetupFeedbackWithDelayAsync(CancellationToken cancellationToken)
        {
            while (givingOfLateReactionFeedback.IsActive)
            {
                await UniTask.Yield();
                if (cancellationToken.IsCancellationRequested)
                {
                    return;
                }
            }

            try
            {
                await UniTask.Delay(
                    millisecondsDelay: Mathf.RoundToInt(1000 * NATURAL_VOICE_PAUSE_SECONDS),
                    delayTiming: PlayerLoopTiming.Update,
                    cancellationToken: cancellationToken);
            }
            catch (Exception)
            {
                Debug.LogError("Exception occurred during natural voice pause delay.");
                return;
            }

            await GiveWebSearchSetupFeedbackAsync(cancellationToken);
        }

        /// <summary>
        /// Waits for the late-reaction clip to end, sets Talk, then plays queued clips one at a
        /// time. The next clip starts only when the source reports it is no longer playing.
        /// </summary>
        protected virtual async UniTask ProcessIncomingAudioStreamAsync(CancellationToken cancellationToken)
        {
            while (givingOfLateReactionFeedback.IsActive)
            {
                await UniTask.Yield();
                if (cancellationToken.IsCancellationRequested)
                {
                    return;
                }
            }

            _animator.SetBool(TalkAnimationId, true);

            // The loop also runs while the exchange is incomplete, so chunks that arrive after a
            // gap still play in this same run.
            while (_audioStreamQueue.Count != 0 || _audioSource.isPlaying || !CompleteResponseProcessed)
            {
                if (!_audioSource.isPlaying)
                {
                    if (_audioStreamQueue.TryDequeue(out var clip))
                    {
                        _audioSource.PlayOneShot(clip);
                    }
                }

                await UniTask.Yield();

                if (cancellationToken.IsCancellationRequested)
                {
                    AfterAudioStreamProcessed();
                    return;
                }
            }

            AfterAudioStreamProcessed();

            // Both the normal and the cancelled exit clear Talk and settle the board's message
            // promise.
            void AfterAudioStreamProcessed()
            {
                _animator.SetBool(TalkAnimationId, false);
                _messageBoard.CompleteMessagePromiseIfPossible();
            }
        }

        /// <summary>
        /// One timer per exchange: after _lateReactionAwaitTime seconds (6000 ms at first) it tries
        /// the late reaction. A cancellation ends it quietly through the catch and leaves the wait
        /// as it is; the code that cancels it resets the wait.
        /// </summary>
        private async UniTask SendLateResponseAfterAwaitAsync(CancellationToken cancellationToken)
        {
            try
            {
                await UniTask.Delay(
                    millisecondsDelay: Mathf.RoundToInt(_lateReactionAwaitTime * 1000),
                    delayTiming: PlayerLoopTiming.Update,
                    cancellationToken: cancellationToken);
            }
            catch (Exception)
            {
                return;
            }

            SendLateResponse();
            Debug.Log($"Triggered late reaction response after {_lateReactionAwaitTime} seconds.");

            // The wait grows even when SendLateResponse skipped the clip; from 8 it goes to 9,
            // then stays at 9.
            _lateReactionAwaitTime = Mathf.Min(_lateReactionAwaitTime + LATE_REACTION_AWAIT_TIME_INCREMENT,
                                               _maxLateReactionAwaitTime);
        }

        /// <summary>
        /// Plays the clip for the type, waits until the source stops playing, then pauses 1250 ms.
        /// If cancelled during playback, it stops the source and returns without the pause.
        /// </summary>
        public virtual async UniTask PostGenericResponseAudioAsync(GenericAIResponseType type,
            CancellationToken cancellationToken)
        {
            var clip = GetGenericResponse(type).Clip;
            _audioSource.PlayOneShot(clip);

            while (_audioSource.isPlaying)
            {
                await UniTask.Yield();
                if (cancellationToken.IsCancellationRequested)
                {
                    _audioSource.Stop();
                    return;
                }
            }

            try
            {
                await UniTask.Delay(
                    millisecondsDelay: Mathf.RoundToInt(1000 * NATURAL_VOICE_PAUSE_SECONDS),
                    delayTiming: PlayerLoopTiming.Update,
                    cancellationToken: cancellationToken);
            }
            catch (Exception)
            {
                Debug.LogError("Exception occurred during natural voice pause delay.");
            }
        }

        /// <summary>
        /// Adds a second 1250 ms pause, so the late-reaction task stays active for 2.5 s after its
        /// clip ends and the flows waiting on it start no earlier.
        /// </summary>
        public async UniTask PostGenericResponseAudioWithPostDelayAsync(GenericAIResponseType type,
            CancellationToken cancellationToken)
        {
            await PostGenericResponseAudioAsync(type, cancellationToken);

            try
            {
                await UniTask.Delay(
                    millisecondsDelay: Mathf.RoundToInt(1000 * NATURAL_VOICE_PAUSE_SECONDS),
                    delayTiming: PlayerLoopTiming.Update,
                    cancellationToken: cancellationToken);
            }
            catch (Exception)
            {
                Debug.LogError("Exception occurred during natural voice pause delay.");
            }
        }

        /// <summary>
        /// Creates the AI chat user from the character content name and registers it on the message
        /// board of the chat provider found under the AI tagged object.
        /// </summary>
        private void InitializeChat()
        {
            ChatUser = ChatUser.AI(_characterComponent.CharacterData.characterContent.name);
            var aiChatProvider = TaggedGameObjects.AI.GetComponentInChildren<IAIChatProvider>(true);
            _messageBoard = aiChatProvider.MessageBoard;
            _messageBoard.AddUser(ChatUser);
        }

        /// <summary>
        /// Without an eyes component on the skin, _eyes stays empty and every eye step elsewhere is
        /// skipped. With one, affinity is enabled and the skin's own values are stored before
        /// conversation values replace them.
        /// </summary>
        private void InitializeEyes(GameObject skin)
        {
            _eyes = skin.TryGetComponent(out global::CrazyMinnow.SALSA.Eyes eyes)
                ? eyes
                : Optional<global::CrazyMinnow.SALSA.Eyes>.None();

            if (!_eyes.HasValue)
            {
                return;
            }

            _eyes.Value.useAffinity = true;
            _defaultAffinityPercentage = _eyes.Value.affinityPercentage;
            _defaultAffinityTimerRange = _eyes.Value.affinityTimerRange;
        }

        /// <summary>
        /// Generic clips are only loaded for the explore and dev environment app types, and only
        /// with valid session data; otherwise the wrapper is not created.
        /// </summary>
        private void InitializeVoice()
        {
            var appType = _platformDataProvider.GetAppType();
            if (appType == EchoAppType.EXPLORE || appType == EchoAppType.DEV_ENVIRONMENT)
            {
                var sessionData = _characterComponent.SessionData;
                if (!sessionData.IsValid())
                {
                    Debug.LogError($"Cannot initialize voice. Session data for character {sessionData.characterName} is invalid. Data: {sessionData}");
                    return;
                }

                _voiceInitialization = ManagedUniTask<AICharacterSessionData>.FromFunction(
                    InitializeVoiceAsync, sessionData);

                _voiceInitialization.Start(destroyCancellationToken);
            }
        }

        /// <summary>
        /// Loads all six generic clips for the session voice in parallel, unless the shared table
        /// already holds that voice. Any exception, including cancellation, is caught and logged,
        /// and clips already added stay in the table.
        /// </summary>
        private async UniTask InitializeVoiceAsync(AICharacterSessionData sessionData, CancellationToken cancellationToken)
        {
            try
            {
                var sessionLanguageId = LocalizationUtility.IdentifierFromISO639(sessionData.language);
                if (_genericResponses.ContainsKey(sessionData.voiceId))
                {
                    return;
                }

                var voice = await _aiDataProvider.LoadVoiceByIdAsync(sessionData.voiceId);

                await UniTask.WhenAll(
                    LoadLateResponseAsync(sessionLanguageId, voice, cancellationToken),
                    LoadTimeoutResponseAsync(sessionLanguageId, voice, cancellationToken),
                    LoadInteractionLimitReachedResponseAsync(sessionLanguageId, voice, cancellationToken),
                    LoadPresentationSetupResponseAsync(sessionLanguageId, voice, cancellationToken),
                    LoadEmailSetupResponseAsync(sessionLanguageId, voice, cancellationToken),
                    LoadWebSearchSetupResponseAsync(sessionLanguageId, voice, cancellationToken));

                // The loaders return quietly on cancellation, so it is turned into an exception
                // here. That sends it to the error log instead of the success log.
                if (cancellationToken.IsCancellationRequested)
                {
                    throw new OperationCanceledException();
                }

                Debug.Log($"Loaded generic response content for voice: {voice.Name} ({voice.Id}).");
            }
            catch (Exception exception)
            {
                Debug.LogError($"Failed to initialize voice for character {sessionData.characterName}. Exception: {exception}");
            }
        }

        /// <summary>
        /// Each loader localizes its string into the session locale when localization settings
        /// exist, then voices it with the session voice through the data provider's client. The
        /// result is added to the shared table under the voice id. The five loaders below differ
        /// only in the string and the response type.
        /// </summary>
        private async UniTask LoadLateResponseAsync(string localeId, ElevenLabs.Voices.Voice voice,
            CancellationToken cancellationToken)
        {
            var lateResponseText = _aiDataProvider.GetLocalizedResponseString(LocalizedAIResponse.LATE_RESPONSE);
            if (Settings.LocalizationSettings.HasSettings)
            {
                lateResponseText.LocaleOverride = Settings.LocalizationSettings.AvailableLocales.GetLocale(localeId);
            }

            var localizedString = await lateResponseText.GetLocalizedStringAsync()
                                                         .ToUniTask(cancellationToken: cancellationToken);

            if (cancellationToken.IsCancellationRequested)
            {
                return;
            }

            var content = new RemoteAIResponse(localizedString);
            await content.LoadAsync(_aiDataProvider.ElevenLabsClient, voice);
            AddGenericResponse(voice.Id, GenericAIResponseType.LATE_REACTION, content);

            // Loading the late-reaction clip also resets the wait to its minimum, so the first
            // timer after loading runs 6 s.
            _lateReactionAwaitTime = _minLateReactionAwaitTime;
        }

        private async UniTask LoadTimeoutResponseAsync(string localeId, ElevenLabs.Voices.Voice voice,
            CancellationToken cancellationToken)
        {
            var timeoutText = _aiDataProvider.GetLocalizedResponseString(LocalizedAIResponse.TIMEOUT_RESPONSE);
            if (Settings.LocalizationSettings.HasSettings)
            {
                timeoutText.LocaleOverride = Settings.LocalizationSettings.AvailableLocales.GetLocale(localeId);
            }

            var localizedString = await timeoutText.GetLocalizedStringAsync()
                                                   .ToUniTask(cancellationToken: cancellationToken);

            if (cancellationToken.IsCancellationRequested)
            {
                return;
            }

            var content = new RemoteAIResponse(localizedString);
            await content.LoadAsync(_aiDataProvider.ElevenLabsClient, voice);
            AddGenericResponse(voice.Id, GenericAIResponseType.TIMEOUT, content);
        }

        private async UniTask LoadInteractionLimitReachedResponseAsync(string localeId,
            ElevenLabs.Voices.Voice voice, CancellationToken cancellationToken)
        {
            var interactionLimitReachedResponseText =
                _aiDataProvider.GetLocalizedResponseString(LocalizedAIResponse.INTERACTION_LIMIT_REACHED_RESPONSE);

            if (Settings.LocalizationSettings.HasSettings)
            {
                interactionLimitReachedResponseText.LocaleOverride = Settings.LocalizationSettings.AvailableLocales.GetLocale(localeId);
            }

            var localizedString = await interactionLimitReachedResponseText.GetLocalizedStringAsync()
                                                                  .ToUniTask(cancellationToken: cancellationToken);

            if (cancellationToken.IsCancellationRequested)
            {
                return;
            }

            var content = new RemoteAIResponse(localizedString);
            await content.LoadAsync(_aiDataProvider.ElevenLabsClient, voice);
            AddGenericResponse(voice.Id, GenericAIResponseType.INTERACTION_LIMIT_REACHED, content);
        }

        private async UniTask LoadPresentationSetupResponseAsync(string localeId, ElevenLabs.Voices.Voice voice,
            CancellationToken cancellationToken)
        {
            var email = _aiDataProvider.GetLocalizedResponseString(LocalizedAIResponse.PRESENTATION_SETUP_RESPONSE);
            if (Settings.LocalizationSettings.HasSettings)
            {
                email.LocaleOverride = Settings.LocalizationSettings.AvailableLocales.GetLocale(localeId);
            }

            var localizedString = await email.GetLocalizedStringAsync()
                                             .ToUniTask(cancellationToken: cancellationToken);

            if (cancellationToken.IsCancellationRequested)
            {
                return;
            }

            var content = new RemoteAIResponse(localizedString);
            await content.LoadAsync(_aiDataProvider.ElevenLabsClient, voice);
            AddGenericResponse(voice.Id, GenericAIResponseType.PRESENTATION_SETUP, content);
        }

        private async UniTask LoadEmailSetupResponseAsync(string localeId, ElevenLabs.Voices.Voice voice,
            CancellationToken cancellationToken)
        {
            var pull = _aiDataProvider.GetLocalizedResponseString(LocalizedAIResponse.MAIL_PREPARATION_REPSONSE);
            if (Settings.LocalizationSettings.HasSettings)
            {
                pull.LocaleOverride = Settings.LocalizationSettings.AvailableLocales.GetLocale(localeId);
            }

            var localizedString = await pull.GetLocalizedStringAsync()
                                            .ToUniTask(cancellationToken: cancellationToken);

            if (cancellationToken.IsCancellationRequested)
            {
                return;
            }

            var content = new RemoteAIResponse(localizedString);
            await content.LoadAsync(_aiDataProvider.ElevenLabsClient, voice);
            AddGenericResponse(voice.Id, GenericAIResponseType.MAIL_PREPARATION, content);
        }

        private async UniTask LoadWebSearchSetupResponseAsync(string localeId, ElevenLabs.Voices.Voice voice,
            CancellationToken cancellationToken)
        {
            var webSearchSetupText
                = _aiDataProvider.GetLocalizedResponseString(LocalizedAIResponse.WEB_SEARCH_PREPARATION_RESPONSE);

            if (Settings.LocalizationSettings.HasSettings)
            {
                webSearchSetupText.LocaleOverride = Settings.LocalizationSettings.AvailableLocales.GetLocale(localeId);
            }

            var localizedString = await webSearchSetupText.GetLocalizedStringAsync()
                                                          .ToUniTask(cancellationToken: cancellationToken);

            if (cancellationToken.IsCancellationRequested)
            {
                return;
            }

            var content = new RemoteAIResponse(localizedString);
            await content.LoadAsync(_aiDataProvider.ElevenLabsClient, voice);
            AddGenericResponse(voice.Id, GenericAIResponseType.WEB_SEARCH_PREPARATION, content);
        }

        /// <summary>
        /// Looks up a clip for this character's session voice. RemoteAIResponse.Missing stands for
        /// both an unknown voice and a missing type, and SendLateResponse checks IsLoaded on the
        /// result.
        /// </summary>
        protected RemoteAIResponse GetGenericResponse(GenericAIResponseType type)
        {
            var sessionData = _characterComponent.SessionData;
            if (!_genericResponses.TryGetValue(sessionData.voiceId, out var responses))
            {
                return RemoteAIResponse.Missing;
            }

            // Returns the first entry of the type, so any later entry of the same type is never
            // returned.
            for (var i = 0; i < responses.Count; i++)
            {
                if (responses[i].type == type)
                {
                    return responses[i].content;
                }
            }

            return RemoteAIResponse.Missing;
        }

        /// <summary>
        /// Creates the voice's list on first use; entries are appended without checking for an
        /// existing entry of the same type.
        /// </summary>
        private void AddGenericResponse(string voiceId, GenericAIResponseType type, RemoteAIResponse content)
        {
            if (!_genericResponses.ContainsKey(voiceId))
            {
                _genericResponses.Add(voiceId, new List<GenericAIResponse>());
            }

            _genericResponses[voiceId].Add(new GenericAIResponse
            {
                type = type,
                content = content,
            });
        }
    }
}
