/*
 * Sets up and runs a test chat between the player and an OpenAI assistant. Start waits one frame,
 * then reads the AI system, multiplayer system and chat viewer and subscribes to their events, so
 * StartConversation relies on that having run. The conversation routine initializes OpenAI if
 * needed, creates an assistant from the fixed instructions, records its id in player prefs, opens
 * the chat viewer, creates a thread and stores the resulting session data. Text typed into the
 * message board is posted and sent through ConversationProcessor, whose text and action events
 * post back to the board. A scenario load deletes the assistant and thread, and leaving the room
 * or reloading the lobby builds them again.
 */
namespace Echo.AI
{
    using System.Collections;
    using System.Threading.Tasks;
    using OpenAI;
    using OpenAI.Assistants;
    using OpenAI.Models;
    using OpenAI.Threads;
    using UnityEngine;
    using Echo.Networking;
    using Echo.Scenario;
    
    #region Services
    
    using Utilities.Async;
    
    #endregion // Services
    
    [DisallowMultipleComponent]
    public class DebugAICharacter : MonoBehaviour
    {
        #region Constants
        
        /// <summary>
        /// Joined with single spaces to form the assistant's instructions; the JSON wrapped in |
        /// signs that they describe is what TextExchangeRunner separates from the spoken text as an
        /// action.
        /// </summary>
        private static readonly string[] DEBUG_INSTRUCTIONS = new string[]
        {
            "Act as a person.",
            "Your name is Debuggy.",
            "You are working for GalviZo to test whether chatting with AI works properly.",
            "Don't break character." +
            "Don't ever mention that you are an AI model.",
            "You will limit the response to a maximum of 250 token.",
            "You can perform actions and can indicate that in JSON format at the end of every response, putting the sign | in front and at the end of the JSON.",
            "The JSON object looks as follows: {\\\"action\\\": \\\"action_name\\\", \\\"objectName\\\": \\\"object_name\\\"}.",
            "You can perform 1 action per response.",
            "You only perform actions when it is relevant in the response.",
            "Actions you can perform: point, highlight.",
            "The only objects you can perform actions on are: Echo Logo (highlight), Lobby Floor (point).",
            "You are part of a scenario.",
            "The name of this scenario is Debug Scenario.",
            "The description is: This scenario is made to test whether chatting with AI works properly.",
            "This scenario contains interactive elements: Echo Logo.",
            "You have knowledge about interactive elements in the scenario.",
            "A list of the interactive elements with their description is: Echo Logo: A shine logo made by an employee named Morgan to display something in the lobby scene, Lobby Floor: The floor of the lobby scene."
        };

        /// <summary>
        /// Player prefs key under which each created debug assistant id is appended.
        /// </summary>
        public const string DEBUG_ASSISTANT_IDS_KEY = "debugAssistantIds";
        
        #endregion // Constants
        
        #region Inspector Variables
    
        [Header("Chat Settings")]
        
        [SerializeField]
        private string _aiChatKey;
        
        [Header("References")]
        
        [SerializeField]
        protected AIChatMessageBoard _messageBoard;
        
        [Header("Character Settings")]
        
        [SerializeField]
        protected ChatUser _debugAiUser = ChatUser.AI("Debuggy");
        
        [SerializeField]
        protected ChatUser _debugPlayerUser = ChatUser.Player("Explorer");
    
        #endregion // Inspector Variables
        
        #region Variables
        
        protected AssistantResponse _debugAssistant;
        private ThreadResponse _debugThread;
        protected ConversationProcessor _exchangeProcessor;
        private ExploreMultiplayerSystem _multiplayer;
        private AIChatViewer _chatViewer;
        protected AudioSource _audioSource;
        protected AISystem _aiSystem;

        /// <summary>
        /// Holds the thread id, assistant id, voice and language that every text exchange is run
        /// with; it stays default until the thread exists and is reset to default on scenario load.
        /// </summary>
        [SerializeField, HideInInspector]
        protected AICharacterSessionData _selectedSessionData;
        
        #endregion // Variables
        
        #region Properties
        
        public bool IsInConversation { get; private set; }
            
        public bool StartingConversation { get; private set; }
        
        #endregion // Properties
        
        #region Events
        
        public event System.Action StartedConversation;
        
        #endregion // Events
        
        #region Unity Functions
        
        /// <summary>
        /// Waits one frame before reading EchoExplore.ai and the shared systems and subscribing to
        /// their events.
        /// </summary>
        private IEnumerator Start()
        {
            yield return null;
            _aiSystem = EchoExplore.ai;
            
            _exchangeProcessor = new ConversationProcessor(_aiSystem);
            _exchangeProcessor.PartialResponseTextProcessed += OnPartialTextProcessed;
            // Partial and final response text go to the same handler, so the final text is also
            // posted to the board as a partial AI message.
            _exchangeProcessor.ResponseTextProcessed += OnPartialTextProcessed;
            _exchangeProcessor.ResponseActionProcessed += OnActionProcessed;
            _multiplayer = EchoApp.GetSharedSystem<ExploreMultiplayerSystem>(false);
            _multiplayer.ScenarioStateChangeRequested += OnScenarioStateChangeRequested;
            _multiplayer.LobbySceneLoadEvent += OnLobbySceneLoadEvent;
            _multiplayer.LeftRoom += OnLeftRoom;
            _chatViewer = EchoExplore.aiChat.ChatViewer;
            _messageBoard.TextAddedFromUserInput += OnTextAddedFromUserInputField;
        }
        
        #endregion // Unity Functions
        
        #region Virtual Functions
        
        /// <summary>
        /// Hook for subclasses to run a routine before setup; the base returns null, which the
        /// calling coroutine yields as a one-frame wait.
        /// </summary>
        protected virtual IEnumerator OnBeforeStartingRoutine()
        {
            return null;
        }
        
        #endregion // Virtual Functions
        
        #region Public Functions

        /// <summary>
        /// IsInConversation is set as soon as the coroutine starts, before setup ends, so a second
        /// call returns at once, while StartingConversation stays true until StartedConversation
        /// fires.
        /// </summary>
        public void StartConversation()
        {
            if (IsInConversation)
            {
                return;
            }
            
            StartingConversation = true;
            StartCoroutine(StartDebugConversationRoutine());
            IsInConversation = true;
        }

        private IEnumerator StartDebugConversationRoutine()
        {
            yield return OnBeforeStartingRoutine();
            
            if (!_aiSystem.InitializedOpenAI)
            {
                // Initialize OpenAI
                var initializationTask = _aiSystem.InitializeOpenAIAsync(_aiChatKey);
                // Polls the task between coroutine steps instead of awaiting it; a faulted task
                // also counts as completed, so the loop ends either way.
                while (!initializationTask.IsCompleted)
                {
                    yield return Task.Yield();
                }
            }
            
            // Perform necessary steps to set up a debug conversation:
            yield return DebugConversationInitializationRoutine();
            StartingConversation = false;
            StartedConversation?.Invoke();
        }

        #endregion // Public class Functions

        private void OnTextAddedFromUserInputField(string text)
        {
            _messageBoard.PostMessage(_debugPlayerUser, _debugAiUser, text, true);
            StartCoroutine(ProcessTextMessageRoutine(text));
        }
        
        private IEnumerator DebugConversationInitializationRoutine()
        {
            // Create assistant
            ConversationData debugData = DebugConversationData;
            
            // The assistant name comes from the organization, scenario title and empty character
            // identifier in DebugConversationData.
            Task<AssistantResponse> assistantTask = _aiSystem.CreateAssistantTask(new CreateAssistantRequest
            (
                model: Model.GPT4o,
                name: AISystem.FormatAssistantName
                (
                    debugData.organization,
                    debugData.scenarioTitle,
                    debugData.characterData.characterIdentifier
                ),
                description: null,
                instructions: string.Join(" ", DEBUG_INSTRUCTIONS),
                tools: null,
                toolResources: null,
                metadata: null
            ));
            
            while (!assistantTask.IsCompleted)
            {
                yield return Task.Yield();
            }
            
            // Result rethrows the task's exception if creation failed, which ends this routine
            // before any later steps run.
            _debugAssistant = assistantTask.Result;
            // Appends the new assistant id to the list kept under DEBUG_ASSISTANT_IDS_KEY.
            PlayerPrefUtility.AddString(DEBUG_ASSISTANT_IDS_KEY, _debugAssistant.Id);
            _messageBoard.AddUser(_debugAiUser);
            EchoExplore.aiChat.ChatViewer.SetInputUser(_debugPlayerUser);
            EchoExplore.aiChat.ChatViewer.SetAIUser(_debugAiUser);
            
            if (!_chatViewer.IsOpened)
            {
                _chatViewer.Open();
            }
            
            // Status notes are posted as the player user with no recipient.
            _messageBoard.PostMessage(_debugPlayerUser, null, "Created assistant", true);
            
            // Create thread
            Task<ThreadResponse> threadTask = _aiSystem.CreateThreadAsync(_debugAssistant);
            while (!threadTask.IsCompleted)
            {
                yield return Task.Yield();
            }
            
            _debugThread = threadTask.Result;
            _messageBoard.PostMessage(_debugPlayerUser, null, "Created thread", true);

            // Only from this point does ProcessTextMessageRoutine get a real thread id; before it,
            // _selectedSessionData is default.
            SetSelectedSession(new AICharacterSessionData
            {
                characterName = debugData.characterData.characterContent.name,
                assistantId = _debugAssistant.Id,
                threadId = _debugThread.Id,
                voiceId = debugData.characterData.characterContent.voiceIdentifier,
                language = debugData.characterData.characterContent.language
            });
        }
        
        /// <summary>
        /// Deletes the thread that is linked to this debug character.
        /// </summary>
        [ContextMenu("Delete Thread")]
        public void DeleteThread()
        {
            // Nothing to delete until the initialization routine has created a thread.
            if (_debugThread == null)
            {
                return;
            }

            AISystem ai = EchoApp.GetSharedSystem<AISystem>(false);
            // The delete task is started and not awaited.
            ai.DeleteThreadAsync(_debugThread.Id);
        }
        
        /// <summary>
        /// Handle scenario state change:
        /// </summary>
        private void OnScenarioStateChangeRequested(ScenarioStateChangeRequest stateChange)
        {
            // Only SCENARIO_LOAD_STARTED is acted on; every other state change is ignored.
            if (stateChange == ScenarioStateChangeRequest.SCENARIO_LOAD_STARTED)
            {
                _selectedSessionData = default;
                
                if (_chatViewer.IsOpened)
                {
                    _chatViewer.Close(false);
                }
                
                // Closes the viewer first, then deletes the assistant and thread if both exist.
                StopDebugConversation();
            }
        }

        private void StopDebugConversation()
        {
            if (_debugAssistant == null || _debugThread == null)
            {
                return;
            }  
            
            // The deletes are not awaited, and the fields are cleared right away, which is what
            // lets ResetDebugConversation later see the conversation as missing.
            _messageBoard.RemoveUser(_debugAiUser);
            _aiSystem.DeleteThreadAsync(_debugThread.Id);
            _aiSystem.DeleteAssistantAsync(_debugAssistant.Id);
            _debugAssistant = null;
            _debugThread = null;
        }

        #region Network Event Listeners
        
        private void OnLeftRoom() 
        { 
            ResetDebugConversation();
        }

        private void OnLobbySceneLoadEvent(LobbySceneLoadType loadType)
        { 
            // Only a RELOADED lobby load resets the conversation.
            if (loadType != LobbySceneLoadType.RELOADED)
            {
                return;
            }
            
            ResetDebugConversation();
        }

        /// <summary>
        /// Rebuilds only when a conversation was started and the assistant or thread is now null,
        /// as after StopDebugConversation cleared both; it clears the board, then re-runs setup
        /// without the OpenAI initialization step or StartedConversation.
        /// </summary>
        private void ResetDebugConversation()
        {
            if (!IsInConversation)
            {
                return;
            }
            
            if (_debugAssistant != null && _debugThread != null)
            {
                return;
            }
            
            _messageBoard.Clear();
            StartCoroutine(DebugConversationInitializationRoutine());
        }

        #endregion // Network Event Listeners

        #region Input Callbacks
        
        private void SetSelectedSession(AICharacterSessionData data)
        {
            _selectedSessionData = data;
        }
        
        /// <summary>
        /// Shows a loading AI message, puts the processor in text mode and runs the exchanger tied
        /// to this component's destroy token; when GetTextExchanger returns null,
        /// Task.CompletedTask is used so the loop ends at once.
        /// </summary>
        private IEnumerator ProcessTextMessageRoutine(string text)
        {
            _messageBoard.LoadMessage(_debugAiUser, null, true);
            _exchangeProcessor.ProcessType = ConversationType.TEXT;
            TextExchangeRunner textExchanger = _exchangeProcessor.GetTextExchanger(_debugAssistant, text, _selectedSessionData);
            var voiceTask = textExchanger != null ? textExchanger.RunAsync(destroyCancellationToken) : Task.CompletedTask;
            
            while (!voiceTask.IsCompleted)
            {
                yield return Task.Yield();
            }
        }
        
        private IEnumerator PostMessageWithDelayRoutine(string speakerName, string text)
        {
            // Waits until the chat viewer has no promised messages, so the action note lands after
            // pending AI text.
            while (_chatViewer.IsPromisingMessages)
            {
                yield return null;
            }
            
            _messageBoard.PostMessage(_debugAiUser, _debugPlayerUser, text, true);
        }

        private void OnActionProcessed(AICharacterAction action)
        {
            var speakerName = _selectedSessionData.characterName;
            // For example, action "point" on object "Lobby Floor" gives "Performed action: point
            // on Lobby Floor".
            var text = $"Performed action: {action.action} on {action.objectName}";
            StartCoroutine(PostMessageWithDelayRoutine(speakerName, text));
        }
        
        private void OnPartialTextProcessed(string text)
        {
            _messageBoard.PostPartialMessageAsAI(_debugAiUser, text);
        }

        #endregion // Input Callbacks

        /// <summary>
        /// Fixed data the debug assistant's name and session data are built from.
        /// </summary>
        private struct ConversationData
        {
            public string organization;
            public string scenarioTitle;
            public AICharacterData characterData;
        }
        
        /// <summary>
        /// Supplies the organization and scenario title for the assistant name, plus the character
        /// name, voice identifier and language copied into the session data.
        /// </summary>
        private static readonly ConversationData DebugConversationData = new()
        {
            organization = "galvizoDebug",
            scenarioTitle = "debugscenario",
            characterData = new AICharacterData
            {
                characterIdentifier = string.Empty,
                characterContent = new AICharacterContent
                {
                    name = "Debuggy",
                    type = AICharacterType.Female_Casual_0185,
                    knowledgeType = InteractableKnowledgeType.SCENARIO,
                    backstory = string.Empty,
                    personality = AICharacterPersonality.Default,
                    voiceIdentifier = "eQIVHCAcQuAFeJps0K5l",
                    language = "nl"
                }
            }
        };
    }
}
