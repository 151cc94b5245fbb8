using System;
using Cysharp.Threading.Tasks;
using Echo.Scenario;
using Echo.Shared;
using OpenAI.Assistants;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace Echo.AI
{
    /// <inheritdoc cref="AICharacterComponent" />
    /// <remarks>Added behaviours are provided by themselves.</remarks>
    public class AILocalCharacterComponent : AICharacterComponent
    {
        /// <summary>
        /// Behaviours added to this component.
        /// </summary>
        protected IAICharacterBehaviour[] _behaviours;
        
        /// <summary>
        /// Task for ending of conversation.
        /// </summary>
        private ManagedUniTask _endingOfConversation;
        
        /// <inheritdoc />
        public override AICharacterData CharacterData => _characterData;
        
        /// <inheritdoc />
        public override AICharacterSessionData SessionData => _sessionData;
        
        /// <inheritdoc />
        public override AssistantResponse AssistantData => _assistantData;

        /// <inheritdoc />
        public override AICharacterState State => _state;

        /// <inheritdoc />
        public override bool IsInitializing
        {
            // True while any attached behaviour is still initializing; with no behaviours it is
            // false. This reads _behaviours, which is only assigned in Awake.
            get
            {
                foreach (var behaviour in _behaviours)
                {
                    if (behaviour.IsInitializing)
                        return true;
                }

                return false;
            }
        }

        /// <inheritdoc />
        public override bool IsBusy
        {
            // True while any behaviour is busy. EndConversationAsync waits on this before ending,
            // so one busy behaviour delays the end for everyone.
            get
            {
                foreach (var behaviour in _behaviours)
                {
                    if (behaviour.IsBusy)
                        return true;
                }

                return false;
            }
        }

        /// <summary>
        /// Assistant related with this component.
        /// </summary>
        private AssistantResponse _assistantData;
        /// <summary>
        /// Session data for the AI character.
        /// </summary>
        private AICharacterSessionData _sessionData;
        /// <summary>
        /// Data for the AI character.
        /// </summary>
        private AICharacterData _characterData;
        /// <summary>
        /// The state of this character.
        /// </summary>
        private AICharacterState _state;
        
        protected override void Awake()
        {
            base.Awake();
            // The behaviour list is taken once, from this GameObject only. Behaviours added later
            // never receive initialize or conversation callbacks.
            _behaviours = GetComponents<IAICharacterBehaviour>();
        }
        
        private void Start()
        {
            // EndConversation and StartConversation both use this task, so it has to exist before
            // either is called.
            _endingOfConversation = ManagedUniTask.FromFunction(EndConversationAsync);
        }

        /// <summary>
        /// The data is assigned before Initialize because behaviours read CharacterData in
        /// OnInitialize; the lip synchronizer reads the voice identifier from it.
        /// </summary>
        public void OnLocalInstantiate(AssistantResponse assistant, AICharacterData characterData, AICharacterSessionData sessionData)
        {
            _assistantData = assistant;
            _characterData = characterData;
            _sessionData = sessionData;
            Initialize();
        }
        
        /// <summary>
        /// If an ending is pending, cancelling it keeps the conversation going without calling
        /// OnConversationStart again. The state becomes IN_CONVERSATION on both paths, which the
        /// ending task also checks after its wait.
        /// </summary>
        public override void StartConversation(IPlayerConversationBehaviour player)
        {
            // If ending then just cancel it
            if (_endingOfConversation.IsActive)
                _endingOfConversation.CancelIfActive();
            // Else start it
            else
            {
                foreach (var behaviour in _behaviours)
                {
                    behaviour.OnConversationStart(player);
                }
                
                Debug.Log($"[{nameof(AICharacterComponent)}] Starting conversation");
            }
            
            _state = AICharacterState.IN_CONVERSATION;
        }
        
        public override void EndConversation()
        {
            // Repeated calls during an ending are ignored, so only one ending task runs at a time.
            if (_endingOfConversation.IsActive)
                return;

            _state = AICharacterState.ENDING_CONVERSATION;
            // The ending is also cancelled when this component is destroyed.
            _endingOfConversation.Start(destroyCancellationToken);
        }

        public override void StopBehaviour()
        {
            foreach (var behaviour in _behaviours)
            {
                behaviour.OnStopBehaviour();
            }
            
            _state = AICharacterState.STOPPED;
        }

        protected override void Initialize()
        {
            base.Initialize();
            
            foreach (var behaviour in _behaviours)
            {
                behaviour.OnInitialize(_skin);
            }
        }

        /// <summary>
        /// This polls IsBusy once per frame and checks cancellation only after each yield. If
        /// nothing is busy, it ends without yielding.
        /// </summary>
        private async UniTask EndConversationAsync(System.Threading.CancellationToken cancellationToken)
        {
            while (IsBusy) // Wait while the behaviours are busy
            {
                await UniTask.Yield();
                
                // Stop the ending of conversation if task request for that
                if (cancellationToken.IsCancellationRequested)
                    return;
            }

            // Do not end the conversation if player is already back to conversation with AI since it would be super awkward
            // Example: ... -> Stop Talking -> Wait -> AI is speaking waiting for voice data? -> Conversation is back on with player -> Conversation is ended
            if (State == AICharacterState.IN_CONVERSATION)
                return;
            
            foreach (var behaviour in _behaviours)
            {
                behaviour.OnConversationEnd();
            }
            
            Debug.Log($"[{nameof(AICharacterComponent)}] Ending conversation");
            _state = AICharacterState.IDLE;
        }
    }
}
