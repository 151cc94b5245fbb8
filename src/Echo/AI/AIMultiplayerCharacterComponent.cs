using System;
using System.Threading;
using System.Threading.Tasks;
using Echo.Scenario;
using Echo.Shared;
using Echo.Shared.Api;
using Newtonsoft.Json;
using OpenAI.Assistants;
using Photon.Pun;
using Photon.Realtime;
using Utilities.Async;
using Debug = UnityEngine.Debug;

namespace Echo.AI
{
    /// <inheritdoc cref="AICharacterComponent" />
    /// <remarks>Added characters are both providing behaviours, multiplayer behaviours and networking.</remarks>
    public class AIMultiplayerCharacterComponent : AICharacterComponent, IPunInstantiateMagicCallback, IOnPhotonViewOwnerChange
    {
        /// <summary>
        /// This is the player property key checked before taking ownership. An owner whose value is
        /// true keeps the character.
        /// </summary>
        public const string IS_CONVERSING_WITH_AI_PROPERTY = "IsConversingWithAI";
        
        private IAICharacterBehaviour[] _characterBehaviours;
        private IAIMultiplayerBehaviour[] _multiplayerBehaviours;

        private IMultiplayerDataProvider _multiplayerDataProvider;
        private PhotonView _photonView;
        
        public override AICharacterData CharacterData => _characterData;
        
        public override AICharacterSessionData SessionData => _sessionData;
        
        public override AssistantResponse AssistantData => _assistantData;

        public override AICharacterState State => _state;
        
        /// <summary>
        /// This is true from a transfer request until OnOwnerChange runs. While it is true,
        /// relinquishing is skipped.
        /// </summary>
        public override bool IsChangingOwner => _isChangingOwner;
        
        public override bool IsInitializing
        {
            get
            {
                foreach (var behaviour in _characterBehaviours)
                {
                    if (behaviour.IsInitializing)
                        return true;
                }

                return false;
            }
        }

        public override bool IsBusy
        {
            get
            {
                foreach (var behaviour in _characterBehaviours)
                {
                    if (behaviour.IsBusy)
                        return true;
                }

                return false;
            }
        }

        /// <summary>
        /// If the character is currently transfering ownership which means it is in a limbo of sorts.
        /// </summary>
        private bool _isChangingOwner;
        
        /// <summary>
        /// Task for ending of conversation.
        /// </summary>
        private Task _endConversationTask;
        
        /// <summary>
        /// Cancellation token source used for cancelling ending of conversation if needed believe or not it is common for players to be back in to AI after saying given that they already have stopped speaking which can cause some well unexpected issues.
        /// Used for controlled cancellation.
        /// </summary>
        private CancellationTokenSource _endConversationTokenSource;
        
        /// <summary>
        /// If this component is currently ending a conversation.
        /// </summary>
        private bool IsEndingConversation => _endConversationTask != null && !_endConversationTask.IsCompleted;
        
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
            _characterBehaviours = GetComponents<IAICharacterBehaviour>();
            _multiplayerBehaviours = GetComponents<IAIMultiplayerBehaviour>();
            _multiplayerDataProvider = TaggedGameObjects.Provider.GetComponent<IMultiplayerDataProvider>(true);
            _photonView = GetComponent<PhotonView>();
            // This registration is what lets OnOwnerChange clear _isChangingOwner. Without it, the
            // flag would stay set after the first transfer.
            _photonView.AddCallback<IOnPhotonViewOwnerChange>(this);
        }
        
        /// <summary>
        /// Every multiplayer behaviour must allow the takeover. With no behaviours it returns true.
        /// </summary>
        public override bool CanTakeOverConversation()
        {
            foreach (var behaviour in _multiplayerBehaviours)
            {
                if (!behaviour.CanBeTakenOverForConversation())
                    return false;
            }
            
            return true;
        }

        public override void TakeOverConversation()
        {
            var myNumber = PhotonNetwork.LocalPlayer.ActorNumber;
            TransferOwnerShip(myNumber);
        }

        public override bool IsOwnedByMe()
        {
            return _photonView.AmOwner;
        }

        /// <summary>
        /// Ownership is requested only on a fresh start, not when a pending ending is cancelled,
        /// and only when clients are synchronized.
        /// </summary>
        public override void StartConversation(IPlayerConversationBehaviour player)
        {
            // If ending then just cancel it
            if (IsEndingConversation)
                _endConversationTokenSource.Cancel();
            // Else start it
            else
            {
                // Request ownership
                if (_multiplayerDataProvider.ShouldSynchronizeClients())
                    RequestMultiplayerOwnershipIfPossible();
                
                foreach (var behaviour in _characterBehaviours)
                {
                    behaviour.OnConversationStart(player);
                }

                Debug.Log($"[{nameof(AICharacterComponent)}] Starting conversation");
            }
            
            _state = AICharacterState.IN_CONVERSATION;
        }

        public override void EndConversation()
        {
            if (IsEndingConversation)
                return;
            
            _state = AICharacterState.ENDING_CONVERSATION;
            // Each ending gets a new token source, so StartConversation cancels only the ending
            // that is currently running.
            _endConversationTokenSource = new CancellationTokenSource();
            _endConversationTask = EndConversationAsync(_endConversationTokenSource.Token);
        }

        /// <summary>
        /// The instantiation data holds three encrypted JSON strings in a fixed order: character,
        /// session, assistant. The sender must use the same order. Data is set before Initialize
        /// because behaviours read it there.
        /// </summary>
        public void OnPhotonInstantiate(PhotonMessageInfo info)
        {
            var instantiationData = info.photonView.InstantiationData;
            var characterCipher = (string)instantiationData[0];
            var sessionCipher = (string)instantiationData[1];
            var assistantCipher = (string)instantiationData[2];
            
            var characterJson = EncryptionUtility.DecryptString(characterCipher);
            var sessionJson = EncryptionUtility.DecryptString(sessionCipher);
            var assistantJson = EncryptionUtility.DecryptString(assistantCipher);

            _characterData = JsonConvert.DeserializeObject<AICharacterData>(characterJson);
            _sessionData = JsonConvert.DeserializeObject<AICharacterSessionData>(sessionJson);
            _assistantData = JsonConvert.DeserializeObject<AssistantResponse>(assistantJson);
            
            Initialize();
        }

        /// <summary>
        /// The flag is cleared before the behaviours are notified, so they see the transfer as
        /// finished.
        /// </summary>
        public void OnOwnerChange(Player newOwner, Player previousOwner)
        {
            // OnPhotonInstantiate is called before OnPhotonViewOwnerChange which means that most behaviours are inactive at this point hence
            // for behaviours that do not require OnPhotonInstantiate information it is possible to call them right away
            _isChangingOwner = false;

            foreach (var behaviour in _multiplayerBehaviours)
            {
                behaviour.OnOwnerChanged(newOwner, previousOwner);
            }
        }

        public override void StopBehaviour()
        {
            // The state is set before the behaviours are stopped, so they already see STOPPED.
            _state = AICharacterState.STOPPED;
            
            foreach (var behaviour in _characterBehaviours)
            {
                behaviour.OnStopBehaviour();
            }
            
            // Ownership is handed back only if this client owns the view and no transfer is
            // pending.
            RelinquishMultiplayerOwnershipIfPossible();
        }

        private void RequestMultiplayerOwnershipIfPossible()
        {
            // Skip check for local instances (client that have authority)
            var myNumber = PhotonNetwork.LocalPlayer.ActorNumber;
            // The current owner needs no request.
            var ownerNumber = _photonView.OwnerActorNr;
            if (myNumber == ownerNumber)
                return;
            
            // Ownership might be erroneously left with the host (Told about this directly by photon staff)
            // In this case just steal it
            if (ownerNumber == _multiplayerDataProvider.GetGuideActorNumber())
            {
                TransferOwnerShip(myNumber);
                return;
            }
            
            const string propertyName = IS_CONVERSING_WITH_AI_PROPERTY;
            // Ownership is taken when the owner has no such property or it is false. An owner who
            // is still conversing keeps the character.
            if (!_multiplayerDataProvider.TryGetPlayerProperty<bool>(ownerNumber, propertyName, out var isConversingWithAI) || !isConversingWithAI)
            {
                TransferOwnerShip(myNumber);
            }
        }

        private void RelinquishMultiplayerOwnershipIfPossible()
        {
            if (IsChangingOwner)
                return;
            
            // Simply don't transfer if I am not owner
            if (!_photonView.AmOwner)
                return;

            // Only guide is able to relinquish characters back to the complete void
            var guideNumber = _multiplayerDataProvider.GetGuideActorNumber();
            // Ownership returns to the guide rather than to whoever held it before.
            TransferOwnerShip(guideNumber);
        }
        
        private void TransferOwnerShip(int actorNumber)
        {
            // The flag is set before the request, and only OnOwnerChange clears it.
            _isChangingOwner = true;
            _photonView.TransferOwnership(actorNumber);
        }

        protected override void Initialize()
        {
            base.Initialize();

            // Disable synchronization from server if this character should not be syncing information towards clients
            if (!_multiplayerDataProvider.ShouldSynchronizeClients())
                _photonView.Synchronization = ViewSynchronization.Off;
            
            foreach (var behaviour in _characterBehaviours)
            {
                behaviour.OnInitialize(_skin);
            }
        }

        private async Task EndConversationAsync(CancellationToken cancellationToken)
        {
            // The behaviours are Unity components, so the loop must start on the main thread.
            await Awaiters.UnityMainThread;
            
            while (IsBusy)
            {
                // Task.Yield does not guarantee resuming on the Unity main thread, so the method
                // returns to it before IsBusy is read again.
                await Task.Yield();
                
                // Interrupted
                if (cancellationToken.IsCancellationRequested)
                    return;
                
                await Awaiters.UnityMainThread;
            }

            // Do not end the conversation if player is already back to conversation with AI since it would be super awkward
            // Example: ... -> Stop Talking -> Wait -> AI is speaking waiting for voice data? -> Conversation is back on with player -> Conversation is ended
            if (State == AICharacterState.IN_CONVERSATION)
                return;
            
            // Relinquish before ending so lookTarget is not overriden after players have been disconnected
            if (_multiplayerDataProvider.ShouldSynchronizeClients())
                RelinquishMultiplayerOwnershipIfPossible();
            
            // Ownership is relinquished above, before these callbacks run, so ending behaviours
            // act on a character this client may no longer own.
            foreach (var behaviour in _characterBehaviours)
            {
                behaviour.OnConversationEnd();
            }
            
            Debug.Log($"[{nameof(AICharacterComponent)}] Ending conversation");
            _state = AICharacterState.IDLE;
        }
    }
}
