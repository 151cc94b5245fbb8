/*
 * Lets the local player talk to AI characters by voice or text. Update runs only once the AI
 * system is initialized and a scenario is playing. At fixed intervals it picks the in-range
 * character closest to the player's gaze, opens the chat viewer and starts a conversation with it,
 * and ends the conversation when no character qualifies. A press on the record action or
 * message-board button starts a cooldown-guarded voice exchange, and typed text starts a text
 * exchange. Both post to the streaming API through AICharacterAPI, which reports back through
 * OnExchangeStarted, OnAudioMessageTranscriptionReceived and OnExchangeCompleted. The flags
 * _inConversation, _isRecording and _isWaitingForResponse are shared by the frame checks, event
 * handlers and async tasks, and are reset on leaving the room or stopping the scenario.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Cysharp.Threading.Tasks;
using Echo.AI;
using Echo.Networking;
using Echo.Shared;
using Echo.Shared.AI;
using Newtonsoft.Json.Linq;
using Photon.Pun;
using UnityEngine;
using UnityEngine.InputSystem;
using Utilities.Audio;
using Microphone = Utilities.Audio.Microphone;

namespace Echo
{
	/// <summary>
	/// This player's behaviour when talking with AI characters using the verbal <see cref="VoiceChat.VoiceChatSystem"/>.
	/// </summary>
	public class PlayerConversationBehaviour : MonoBehaviour, IPlayerConversationBehaviour, IDialogueTranscriptionReceiver
	{
		[Header("References")]
		[SerializeField]
		private AIChatMessageBoard _messageBoard;
		[SerializeField]
		private Transform _eyesTransform;
		/// <summary>
		/// Distances are measured from this transform, while _eyesTransform is used for gaze angles
		/// and for turning the viewer.
		/// </summary>
		[SerializeField, Tooltip("The transform from which the distance check is done.")]
		private Transform _checkTransform;

		[Header("Chat")]
		[SerializeField, Tooltip("The distance at which the AI character can talk to the player")]
		private float _talkingDistance = 6.0f;
		[SerializeField]
		private float _distanceCheckInterval = 1.0f / 30.0f;
		[SerializeField, Tooltip("The interval at which in VR the chat viewer will check to reposition itself.")]
		private float _chatRepositionCheckInterval = 1.0f / 30.0f;
		[SerializeField, Tooltip("The angle threshold between player and viewer at which the viewer will reposition itself.")]
		private float _repositionAngleThreshold = 25.0f;

		[Header("Conversation")]
		[SerializeField]
		private InputAction _recordAction;

		/// <summary>
		/// Accumulators for the two interval checks, reset to 0 after each check runs.
		/// </summary>
		private float _currentDistanceCheckTime = default;
		private float _currentChatRepositionCheckTime = default;
		private AICharacterComponent _aiConversingWith;
		private AISystem _aiSystem;
		private AIChatSystem _aiChat;
		private VoiceChat.VoiceChatSystem _voiceChat;
		private AnalyticsSystem _analytics;
		private bool _isWaitingForResponse;
		private bool _inConversation;
		private bool _isRecording;

		/// <summary>
		/// Maximum gaze angle, in degrees, at which a character still counts as in sight.
		/// </summary>
		private const float LOOK_AWAY_MARGIN = 65.0f;
		/// <summary>
		/// Distance along the character head's right axis at which the VR chat viewer is placed.
		/// </summary>
		private const float HORIZONTAL_CHAT_OFFSET = 0.75f;
		/// <summary>
		/// Created in Start from the async methods below, so each exchange can be started, checked
		/// with IsActive and cancelled from elsewhere.
		/// </summary>
		private ManagedUniTask _awaitingExchangeEnd;
		private ManagedUniTask _recordingAndExchanging;
		private ManagedUniTask<string> _textingAndExchanging;
		/// <summary>
		/// Last user message type reported in OnExchangeStarted; it decides whether the text field
		/// regains focus when an exchange ends.
		/// </summary>
		private MessageType _userMessageType;
		/// <summary>
		/// Has no value until the first accepted recording start; after that it holds the earliest
		/// moment the next one may begin.
		/// </summary>
		private PointInTime _timeOfAllowedNextRecording;

		private const float RECORDING_COOLDOWN = 1.0f;
		/// <summary>
		/// Clips shorter than this many seconds are treated as accidental presses and are not sent.
		/// </summary>
		private const float MIN_RECORDING_TIME = 0.5f;

		public Transform EyesTransform => _eyesTransform;
		public bool IsInputtingText => _messageBoard.HasFocusInUI;
		/// <summary>
		/// Both back-ends must be ready before Update does anything.
		/// </summary>
		private bool InitializedAISystem => _aiSystem.InitializedOpenAI && _aiSystem.InitializedElevenLabs;

		#region Unity Functions
		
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
			// Runs in Awake so a saved device choice is in place before any recording starts.
			SetCurrentRecordingDevice();
		}

		private void Start()
		{
			// Update dereferences these systems and the managed tasks, so they must be resolved
			// here before the gated per-frame work can run.
			_aiSystem = EchoApp.GetSharedSystem<AISystem>();
			_aiChat = EchoApp.GetSharedSystem<AIChatSystem>();
			_voiceChat = EchoApp.GetSharedSystem<VoiceChat.VoiceChatSystem>();
			_analytics = EchoApp.GetSharedSystem<AnalyticsSystem>();

			_messageBoard.StartedPressingRecordingButton += OnStartedPressingRecordingButton;
			_messageBoard.StoppedPressingRecordingButton += OnStoppedPressingRecordingButton;
			
			EchoExplore.ExploreStateChanged += OnExploreStateChanged;
			EchoExplore.multiplayer.LeftRoom += OnLeftRoom;
			
			// Each wrapper runs one async method.
			_awaitingExchangeEnd = ManagedUniTask.FromFunction(AwaitExchangeEnding);
			_recordingAndExchanging = ManagedUniTask.FromFunction(RecordAndExchangeSpeechAsync);
			_textingAndExchanging = ManagedUniTask<string>.FromFunction(TextingAndExchangingSpeechAsync);
		}

		private void Update()
		{
			if (!InitializedAISystem || !_aiChat.CanDoConversation || !EchoApp.GetIsPlayingScenario())
			{
				return;
			}

			// Range and sight are checked before input, so a press in the same frame already
			// applies to the character chosen by this check.
			CheckDistanceToCharacters();
			CheckForVerbalConversationStart();
			CheckChatViewerNextToCharacter();
		}

		#endregion

		#region Event Handlers

		private void OnLeftRoom()
		{
			// Leaving the room drops the conversation without calling EndConversation on the
			// character.
			_recordingAndExchanging.CancelIfActive();
			_textingAndExchanging.CancelIfActive();

			if (_aiConversingWith != null)
			{
				UnSubscribeFromCharacterCallbacks(_aiConversingWith);
			}

			_isRecording = false;
			_isWaitingForResponse = false;
			_inConversation = false;
			_aiConversingWith = null;
			
			CloseViewerIfNecessary();
		}

		private void OnExploreStateChanged(ExploreState newState)
		{
			switch (newState)
			{
				case ExploreState.PLAYING_SCENARIO:
					
					// Typed text is handled only while a scenario plays; OnScenarioStopped removes
					// the handler again.
					_messageBoard.TextAddedFromUserInput += OnTextAddedFromUserInput;
					
					break;
				// Unload happens before STOPPED, it is so we can
				// undo stuff before the scenario starts being unloaded.
				case ExploreState.UNLOADING_SCENARIO:
					
					// When the scenario's own state is already STOPPED, nothing is cleaned up
					// here. Otherwise cleanup runs before unloading and again on STOPPED_SCENARIO.
					// A second run does nothing, because removing an absent handler is a no-op and
					// both helpers check their own state first.
					if (EchoExplore.scenarioPlaying.CurrentState == Scenario.ScenarioState.STOPPED)
					{
						return;
					}
					
					OnScenarioStopped();
					break;
				case ExploreState.STOPPED_SCENARIO:

					OnScenarioStopped();
					break;
			}
		}

		private void OnScenarioStopped()
		{
			_messageBoard.TextAddedFromUserInput -= OnTextAddedFromUserInput;
			
			CloseViewerIfNecessary();
			// Unlike EndCurrentConversation, this also stops the character's behaviour and calls
			// EndConversation even when not playing.
			StopConversationWithIfNecessary();
		}

		#endregion

		#region AI Character interaction

		private void CheckDistanceToCharacters()
		{
			_currentDistanceCheckTime += Time.deltaTime;

			if (_currentDistanceCheckTime < _distanceCheckInterval)
			{
				return;
			}

			OnDistanceCheckToCharacters();

			_currentDistanceCheckTime = 0;
		}

		private void CheckForVerbalConversationStart()
		{
			// Don't allow speech input while busy typing.
			if (!_inConversation || IsInputtingText)
			{
				return;
			}

			// Returning after a start keeps a press and a release in the same frame from both
			// acting.
			if (_recordAction.WasPressedThisFrame() && !_isRecording && !_isWaitingForResponse)
			{
				OnRecordingStart();
				return;
			}

			if (_recordAction.WasReleasedThisFrame() && _isRecording)
			{
				OnRecordingStop();
			}
		}

		private void OnRecordingStart()
		{
			// Example: a start accepted at t=10 s blocks further starts until 11 s, so a press at
			// 10.5 s is ignored. The cooldown is armed even if StartVerbalConversation then bails
			// out.
			if (_timeOfAllowedNextRecording.HasValue 
			    && !_timeOfAllowedNextRecording.Passed())
			{
				return;
			}

			_timeOfAllowedNextRecording = PointInTime.FromDuration(RECORDING_COOLDOWN);
			
			StartVerbalConversation();
		}

		private void OnRecordingStop()
		{
			if (!_isRecording && EchoApp.GetHasReachedDailyAIInteractionLimit())
			{
				return;
			}
			
			// Ends the recording awaited in RecordAndExchangeSpeechAsync, which then continues
			// with the captured clip.
			RecordingManager.EndRecording();
		}

		private void OnStartedPressingRecordingButton()
		{
			// Applies the same guards as the record action for the on-screen button.
			if (!_inConversation || IsInputtingText || _isRecording || _isWaitingForResponse)
			{
				return;
			}
			
			OnRecordingStart();
		}

		private void OnStoppedPressingRecordingButton()
		{
			if (!_inConversation || IsInputtingText || !_isRecording)
			{
				return;
			}

			OnRecordingStop();
		}

		private void OnDistanceCheckToCharacters()
		{
			// Characters must be both within talking distance and within the gaze cone; failing
			// either ends any current conversation.
			var aiCharactersInRange = GetAICharactersInRange();

			if (aiCharactersInRange.Length == 0)
			{
				OnCharactersOutOfRangeOrSight();
				return;
			}

			var aiCharacterInSight = GetAICharacterInSight(aiCharactersInRange);

			if (aiCharacterInSight == null)
			{
				OnCharactersOutOfRangeOrSight();
				return;
			}

			OnCharacterInSight(aiCharacterInSight);
		}

		private void OnCharactersOutOfRangeOrSight()
		{
			EndCurrentConversation();
			CloseViewerIfNecessary();
		}

		private void EndCurrentConversation()
		{
			if (!_inConversation)
			{
				return;
			}

			// Only one exchange is cancelled; the voice exchange is checked first.
			if (_recordingAndExchanging.IsActive)
			{
				_recordingAndExchanging.CancelIfActive();
			}
			else if (_textingAndExchanging.IsActive)
			{
				_textingAndExchanging.CancelIfActive();
			}

			_isRecording = false;
			_isWaitingForResponse = false;
			_inConversation = false;
			
			// Unsubscribing needs the character's session data, so it must happen before the
			// reference is cleared.
			UnSubscribeFromCharacterCallbacks(_aiConversingWith);

			// If we were playing the scenario, inform other(networked) clients that we've ended the
			// conversation with the character. If there is a different reaction on the other side
			// based on the conversation with this character, it will be triggered.
			if (EchoApp.GetIsPlayingScenario())
			{
				// Other clients are informed only while the scenario is still playing.
				_aiConversingWith.EndConversation();
			}
			
			_aiConversingWith = null;
		}

		private void StopConversationWithIfNecessary()
		{
			if (!_inConversation)
			{
				return;
			}
			
			if (_recordingAndExchanging.IsActive)
			{
				_recordingAndExchanging.CancelIfActive();
			}
			else if (_textingAndExchanging.IsActive)
			{
				_textingAndExchanging.CancelIfActive();
			}

			_isRecording = false;
			_isWaitingForResponse = false;
			_inConversation = false;
			
			UnSubscribeFromCharacterCallbacks(_aiConversingWith);
			
			_aiConversingWith.EndConversation();
			_aiConversingWith.StopBehaviour();
			_aiConversingWith = null;
		}

		private void CloseViewerIfNecessary()
		{
			var characterChatViewer = _aiChat.ChatViewer;
			
			if (!characterChatViewer.IsOpened)
			{
				return;
			}
			
			characterChatViewer.Close(false);
		}

		private void OnCharacterInSight(AICharacterComponent characterInSight)
		{
			// Characters that are still initializing their assets or changing owner should not be talked
			// to right now.
			if (characterInSight.IsInitializing || characterInSight.IsChangingOwner)
			{
				return;
			}
			
			var characterChatViewer = _aiChat.ChatViewer;

			if (!characterChatViewer.IsOpened)
			{
				// In VR the viewer is positioned before opening so it does not appear at its old
				// spot.
				if (EchoExplore.CurrentExploreMode == ExploreMode.VR)
				{
					PlaceChatViewerNextToCharacter(characterChatViewer, characterInSight);	
				}
				
				characterChatViewer.Open();
			}
			
			// Already conversing with someone, end that conversation by informing
			// the character that we're no longer at the session.
			if (_inConversation)
			{
				// Don't interrupt the exchange when continuing the conversation with 
				// this character.
				if (characterInSight == _aiConversingWith)
				{
					return;
				}

				// Switching characters unsubscribes from the previous one and ends its
				// conversation, but does not cancel a running exchange task.
				UnSubscribeFromCharacterCallbacks(_aiConversingWith);
				
				_aiConversingWith.EndConversation();
			}
			
			if (EchoExplore.CurrentExploreMode == ExploreMode.VR)
			{
				PlaceChatViewerNextToCharacter(characterChatViewer, characterInSight);		
			}
			
			// Sets _aiConversingWith before the character is told, so callbacks can already reach
			// this instance.
			SetupConversationWithAI(characterInSight);
		}

		private void CheckChatViewerNextToCharacter()
		{
			if (EchoExplore.CurrentExploreMode != ExploreMode.VR)
			{
				return;
			}

			_currentChatRepositionCheckTime += Time.deltaTime;

			// Same interval scheme as the distance check, used only in VR.
			if (_currentChatRepositionCheckTime < _chatRepositionCheckInterval)			{
				return;
			}

			OnChatViewerRepositionCheck();

			_currentChatRepositionCheckTime = 0;
		}

		private void OnChatViewerRepositionCheck()
		{
			// The viewer is turned only while a conversation is active.
			if (!_inConversation)
			{
				return;
			}

			var chatViewer = _aiChat.ChatViewer;
			var viewerForwardDir = chatViewer.transform.forward;
			var dirToPlayer = _eyesTransform.position - chatViewer.transform.position;
			// Angle between the viewer's forward axis and the direction to the player's eyes.
			var angleToPlayer = Vector3.Angle(viewerForwardDir, dirToPlayer);
			
			// Example: 30° exceeds the default 25°, so the viewer turns; 20° leaves it unchanged.
			if (!(angleToPlayer > _repositionAngleThreshold))
			{
				return;
			}
			
			RotateChatViewerToPlayer(chatViewer);
		}

		private void RotateChatViewerToPlayer(AIChatViewer viewer)
		{
			var viewerPlayerDirection = _eyesTransform.position - viewer.transform.position;
			var playerViewerDirection = -viewerPlayerDirection.normalized;

			viewer.transform.forward = playerViewerDirection;
			// This replaces the forward set just before: it looks along the viewer-to-player
			// direction with world up, then turns 180° about the vertical axis.
			viewer.transform.rotation = Quaternion.AngleAxis(180, Vector3.up) * Quaternion.LookRotation(viewerPlayerDirection, Vector3.up);
		}

		/// <summary>
		/// Places the chat viewer just to the right of the character's head.
		/// </summary>
		private void PlaceChatViewerNextToCharacter(AIChatViewer viewer, AICharacterComponent character)
		{
			var characterHead = character.HeadTransform;
			var headPosition = characterHead.position;
			var headRight = characterHead.right;

			// Example: a head at (0, 1.7, 0) with right axis (1, 0, 0) puts the viewer at (0.75,
			// 1.7, 0).
			viewer.transform.position = headPosition + headRight * HORIZONTAL_CHAT_OFFSET;
		}

		public void SetupConversationWithAI(AICharacterComponent component)
		{
			_aiConversingWith = component;
			
			_aiConversingWith.StartConversation(this);
			// Callbacks are keyed by assistant id; UnSubscribeFromCharacterCallbacks removes them
			// with the same id.
			AICharacterAPI.AddCallbackReceiver(_aiConversingWith.SessionData.assistantId, this);
			
			_inConversation = true;
		}

		#endregion

		#region AI Requests and Responses

		public void OnExchangeStarted(MessageType messageType)
		{
			// Only user message types are remembered; character-side exchanges leave the last user
			// type unchanged.
			if (AICharacterAPI.IsUserMessageType(messageType))
			{
				_userMessageType = messageType;
			}
			
			// Prepare by setting the hint and disabling user input while processing LLM request.
			_messageBoard.SetInputHint(AIChatInputHint.BUSY_CHARACTER);
			// Stays true until AwaitExchangeEnding or a cancel or error path clears it, and blocks
			// new recordings meanwhile.
			_isWaitingForResponse = true;
		}

		public void OnAudioMessageTranscriptionReceived(string text)
		{
			// Post the AI transcription of recorded player speech.
			var user = EchoExplore.aiChat.PlayerChatUser;
			_messageBoard.PostMessageAsPlayer(user, text);
		}
		
		/// <summary>
		/// Ends the exchange with the AI after the character, which was the last to respond, has finished talking.
		/// </summary>
		public void OnExchangeCompleted()
		{
			// A duplicate completion while already waiting is ignored, so only one wait runs at a
			// time.
			if (_awaitingExchangeEnd.IsActive)
			{
				return;
			}
			
			_awaitingExchangeEnd.Start(destroyCancellationToken);
		}

		#endregion

		#region Verbal Conversation

		private void StartVerbalConversation()
		{
			// Player started a verbal conversation while the character is changing owner,
			// don't allow this.
			if (_aiConversingWith.IsChangingOwner)
			{
				return;
			}

			// A character owned by another client must be taken over first; if that is not
			// possible, the start is refused with a busy hint.
			if (!_aiConversingWith.IsOwnedByMe())
			{
				if (_aiConversingWith.CanTakeOverConversation())
				{
					_aiConversingWith.TakeOverConversation();
				}
				else
				{
					// Failed to take over the conversation, maybe log feedback to player that the 
					// character is already busy?
					_messageBoard.SetInputHint(AIChatInputHint.BUSY_CHARACTER);
					Debug.LogWarning("Failed to take over the conversation. We need to give feedback to the player.");
					return;
				}
			}
			
			// At the daily limit, the character's own behaviour answers instead of a recording
			// starting.
			if (EchoApp.GetHasReachedDailyAIInteractionLimit())
			{
				// This is logged as the last user message and a welcoming message from the character.
				_aiConversingWith.ConversationBehaviour.OnInteractionLimitReached();
				return;
			}
			
			// The interaction is counted before the microphone check, so it is counted even when
			// no device exists.
			IncrementAICharacterInteraction();

			if (GetMicrophoneDevices().Length == 0)
			{
				Debug.Log("Cannot exchange speech, no audio devices found.");
				return;
			}

			Debug.Log("[PlayerConversation behaviour] Starting verbal exchange.");
			
			if (EchoApp.ShouldSynchronizeClients())
			{
				// Publishes the conversing state as a player property so other networked clients
				// can see it.
				PUNSession.SetBoolValue(PhotonNetwork.LocalPlayer, "IsConversingWithAI", true);
			}
			
			var user = _aiChat.PlayerChatUser;
			// Shows a pending player message that OnVoiceExchangeCanceled cancels when no audio is
			// sent.
			_messageBoard.LoadMessageAsPlayer(user, true);
			
			// First set the hint, then disable input so the hint will reset back to usage after
			// processing a voice message from the AI.
			_messageBoard.EnableUserInput(false);
			_messageBoard.SetInputHint(AIChatInputHint.RECORDING);
			
			// Don't await, so we can cancel the recording and speech exchange process.
			_recordingAndExchanging.Start(destroyCancellationToken);
		}
		
		private void OnTextAddedFromUserInput(string text)
		{
			// Typed text is ignored outside a playing scenario or while the character changes
			// owner.
			if (!EchoApp.GetIsPlayingScenario() || _aiConversingWith.IsChangingOwner)
			{
				return;
			}
			
			if (!_aiConversingWith.IsOwnedByMe())
			{
				if (_aiConversingWith.CanTakeOverConversation())
				{
					_aiConversingWith.TakeOverConversation();
				}
				else
				{
					// Failed to take over the conversation, maybe log feedback to player that the 
					// character is already busy?
					_messageBoard.SetInputHint(AIChatInputHint.BUSY_CHARACTER);
					Debug.LogWarning("Failed to take over the conversation. We need to give feedback to the player.");
					return;
				}
			}

			Debug.Log("[PlayerConversation behaviour] Starting textual exchange.");

			var user = _aiChat.PlayerChatUser;
			// The message is posted and input disabled before the limit check, so at the limit the
			// text appears but no request is sent.
			_messageBoard.PostMessageAsPlayer(user, text);
			_messageBoard.EnableUserInput(false);

			if (EchoApp.GetHasReachedDailyAIInteractionLimit())
			{
				return;
			}
			
			IncrementAICharacterInteraction();
			
			if (EchoApp.ShouldSynchronizeClients())
			{
				PUNSession.SetBoolValue(PhotonNetwork.LocalPlayer, "IsConversingWithAI", true);
			}
			
			_messageBoard.SetInputHint(AIChatInputHint.BUSY_CHARACTER);

			// Don't await, so we can cancel the web call if player exits session or interrupts character.
			_textingAndExchanging.Start(text, destroyCancellationToken);
		}

		private async UniTask TextingAndExchangingSpeechAsync(string text, CancellationToken cancellationToken)
		{
			// The voice path builds the same request body; only the URL suffix and the payload
			// differ.
			var sessionData = _aiConversingWith.SessionData;
			
			var requestBody = new JObject
			{
				["api_key"] = _aiSystem.AzureGPT4Configuration.ApiKey,
				["thread_id"] = sessionData.threadId,
				["assistant_id"] = sessionData.assistantId,
				["voice_id"] = sessionData.voiceId,
				["language"] = sessionData.language
			};

			var url = EchoExplore.CurrentUser.streaming_api_url + "thread_run/text";

			try
			{
				await AICharacterAPI.CreateDialogueAsync(url,
					text, requestBody, cancellationToken);
			}
			catch (Exception e)
			{
				// Any failure, including cancellation, hands input back at once instead of waiting
				// for the character.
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
				// Set before awaiting so a release of the record action or button can reach
				// OnRecordingStop and end the recording.
				_isRecording = true;

				var audioRecordingTask = RecordingManager
					.StartRecordingAsync<PCMEncoder>(null, null, 44100, cancellationToken)
					.AsUniTask();

				var audioRecordingResult = await audioRecordingTask;

				_isRecording = false;

				// Example: a 0.3 s clip is below MIN_RECORDING_TIME, so it goes through the cancel
				// path instead of being sent.
				if (audioRecordingResult == null
				    || audioRecordingResult.Item2.length < MIN_RECORDING_TIME)
				{
					// The recording was too short, assume it was a mistake to press the recording button.
					
					Debug.Log($"Recording was too short, not sending to AI.");
					
					await OnVoiceExchangeCanceled();
					
					return;
				}

				var recordedAudioClip = audioRecordingResult.Item2;
				
				var sessionData = _aiConversingWith.SessionData;

				var requestBody = new JObject
				{
					["api_key"] = _aiSystem.AzureGPT4Configuration.ApiKey,
					["thread_id"] = sessionData.threadId,
					["assistant_id"] = sessionData.assistantId,
					["voice_id"] = sessionData.voiceId,
					["language"] = sessionData.language
				};
				
				var url = EchoExplore.CurrentUser.streaming_api_url + "thread_run/audio";

				await AICharacterAPI.CreateDialogueAsync(url,
					recordedAudioClip, requestBody, cancellationToken);
			}
			catch (OperationCanceledException)
			{
				// Cancellation during recording or sending, from leaving, switching or
				// destruction, ends in the same cleanup as a short clip.
				await OnVoiceExchangeCanceled();
			}
			catch (Exception e)
			{
				Debug.LogError($"Exception occurred during voice exchange: {e}.");
				
				await OnVoiceExchangeCanceled();
			}
		}

		private async UniTask OnVoiceExchangeCanceled()
		{
			// If voice exchange was canceled, we should log to the chat 
			// window that apparently there were issues with the user's request.

			Debug.Log("Cancelling voice exchange.");

			// Removes the pending player message started in StartVerbalConversation.
			_messageBoard.CancelMessageLoad(true);
			
			try
			{
				// A character already processing data is not asked for a timeout reply; its own
				// response is awaited instead.
				if (_aiConversingWith.ConversationBehaviour.IsProcessingIncomingConversationData)
				{
					Debug.Log("Character was busy, waiting for it to finish...");
				}
				else
				{
					Debug.Log("Character not busy, sending timeout response...");
					
					await _aiConversingWith.RequestGenericResponseAsync(GenericAIResponseType.TIMEOUT);
				}
				
				// Now we wait for the AI to finish the timeout message, before giving back 
				// the mic and input to the player.

				if (_awaitingExchangeEnd.IsActive)
				{
					await _awaitingExchangeEnd.WaitForCompletionAsync();
				}
				
				_messageBoard.EnableUserInput(true);
				_messageBoard.SetInputHint(AIChatInputHint.USAGE);
				
				// Only focus input if it was the user who chose to do a text based exchange.
				if (_userMessageType == MessageType.TextMessage)
				{
					_messageBoard.FocusUserInput();
				}
			}
			catch (Exception e)
			{
				Debug.LogError($"Exception occurred during voice exchange cancellation: {e.Message}.");
			}

			// Cleared even when the cleanup above throws, so recording is not blocked for good.
			_isWaitingForResponse = false;
		}
		
		private async UniTask AwaitExchangeEnding(CancellationToken cancellationToken)
		{
			try
			{
				// Polls the character each frame until it is no longer busy, then restores input.
				await UniTask.WaitUntil(_aiConversingWith, 
					ai => !ai.IsBusy, 
					cancellationToken: destroyCancellationToken);
			}
			catch (Exception e)
			{
				// A failed or cancelled wait returns without restoring input or clearing
				// _isWaitingForResponse.
				Debug.LogError($"Exception occurred while waiting for exchange to end: {e.Message}.");
				return;
			}

			Debug.Log("[PlayerConversation behaviour] Ending exchange.");
			
			_messageBoard.EnableUserInput(true);
			_messageBoard.SetInputHint(AIChatInputHint.USAGE);
			
			// Only focus input if it was the user who chose to do a text based exchange.
			if (_userMessageType == MessageType.TextMessage)
			{
				_messageBoard.FocusUserInput();
			}

			_isWaitingForResponse = false;
		}

		#endregion

		#region Utility

		private AICharacterComponent GetAICharacterInSight(AICharacterComponent[] components)
		{
			AICharacterComponent result  = null;
			float smallestLookAwayAngle = float.MaxValue;

			foreach (var component in components)
			{
				var lookAwayAngle = TransformUtility.GetLookAtAngle(_eyesTransform, component.HeadTransform);

				// Example with angles 70°, 20° and 40°: 70° is outside the 65° margin, 20° is
				// taken, and 40° is not smaller. On ties the earlier character wins.
				if (lookAwayAngle > LOOK_AWAY_MARGIN)
				{
					continue;
				}

				if (lookAwayAngle >= smallestLookAwayAngle)
				{
					continue;
				}

				smallestLookAwayAngle = lookAwayAngle;
				result = component;
			}

			return result;
		}

		private AICharacterComponent[] GetAICharactersInRange()
		{
			// Every character under the AI-tagged object is a candidate.
			var allCharacters = TaggedGameObjects.AI.GetComponentsInChildren<AICharacterComponent>();

			if (allCharacters.Length == 0)
			{
				return allCharacters;
			}
			
			var charactersInRange = new List<AICharacterComponent>();
			var distanceCheck = _talkingDistance * _talkingDistance;
			
			foreach (var component in allCharacters)
			{
				var distance = (component.transform.position - _checkTransform.position).sqrMagnitude;

				// The limit is inclusive: a character at exactly the talking distance counts as in
				// range.
				if (distance > distanceCheck)
				{
					continue;
				}
					
				charactersInRange.Add(component);
			}

			return charactersInRange.ToArray();
		}

		private string[] GetMicrophoneDevices()
		{
			return Microphone.devices;
		}

		private void SetCurrentRecordingDevice()
		{
			var result = PlayerPrefUtility.TryGetString("SelectedAudioDevice", out var deviceName);

			// Without a saved choice, the recording manager keeps its own default device.
			if (!result)
			{
				return;
			}

			RecordingManager.DefaultRecordingDevice = deviceName;
		}

		private void IncrementAICharacterInteraction()
		{
			var sessionId = EchoApp.GetCurrentSessionId();

			// Solo sessions count through analytics, team sessions through a networked player
			// counter, and any other session type counts nothing.
			switch (EchoExplore.SessionType)
			{
				case ExploreSessionType.INDIVIDUAL:
					
					_analytics.IncrementAICharacterInteraction(sessionId);
			
					break;
				case ExploreSessionType.TEAM:

					PUNSession.IncrementIntValue(PhotonNetwork.LocalPlayer, "AIInteractionAmount");
					break;
			}
		}

		private void UnSubscribeFromCharacterCallbacks(AICharacterComponent character)
		{
			AICharacterAPI.RemoveCallbackReceiver(character.SessionData.assistantId, this);
		}

		#endregion
	}
}
