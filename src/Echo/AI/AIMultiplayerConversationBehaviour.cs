/*
 * Plays an AI character's voice and talk animation in a Photon session, with ownership handling
 * added to the same playback flow as the local variant. When clients are synchronized, each clip
 * played is also handed to the multiplayer lip synchronizer, and its recording stops when speech
 * ends. Ownership changes point the character's eyes at the new owner's head, or clear them when
 * the master client takes over. The takeover check reads the current owner's conversing property.
 */
using Cysharp.Threading.Tasks;
using Echo.Scenario;
using Echo.Shared;
using Echo.Shared.Player;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Utilities.Async;
using Debug = UnityEngine.Debug;

namespace Echo.AI
{
    /// <inheritdoc cref="AIConversationBehaviour"/>
    public class AIMultiplayerConversationBehaviour : AIConversationBehaviour, IAIMultiplayerBehaviour
    {
        /// <summary>
        /// Reference to multiplayer lip synchronizer.
        /// </summary>
        private AIMultiplayerLipSynchronizer _lipSynchronizer;
        
        protected override void Awake()
        {
            base.Awake();
            _lipSynchronizer = GetComponent<AIMultiplayerLipSynchronizer>();
            _multiplayerDataProvider = TaggedGameObjects.Provider.GetComponent<IMultiplayerDataProvider>(true);
            _photonView = GetComponent<PhotonView>();
        }

        /// <summary>
        /// Invoked through the character component's owner-change callback. If the new owner has no
        /// registered player proxy, the eyes keep their current target.
        /// </summary>
        public void OnOwnerChanged(Player newOwner, Player previousOwner)
        {
            if (newOwner.IsMasterClient)
            {
                if (_eyes.HasValue)
                    _eyes.Value.lookTarget = null;

                // Prevent behaviour from running
                if (!scenarioDataProvider.CanInteractWithScenario())
                {
                    // When the master client takes over, the talk flag is cleared only if the
                    // scenario no longer allows interaction.
                    _animator.SetBool(TalkAnimationId, false);
                }
            }
            else
            {
                // Try to attach look target
                var player = PlayerProxyRegistry.Find(newOwner.ActorNumber);
                if (player is null)
                    return;

                if (_eyes.HasValue)
                    _eyes.Value.lookTarget = player.Head;
            }
        }

        public bool CanBeTakenOverForConversation()
        {
            // A busy character is never handed over, whatever the owner's state.
            if (IsBusy)
                return false;
            
            var ownerNumber = _photonView.OwnerActorNr;
            const string propertyName = AIMultiplayerCharacterComponent.IS_CONVERSING_WITH_AI_PROPERTY;

            // True when the owner has no readable IsConversingWithAI property or it is false. For
            // example, an owner whose property is true blocks takeover, while an owner who never
            // set it does not.
            return !_multiplayerDataProvider.TryGetPlayerProperty<bool>(ownerNumber, propertyName, out var isConversingWithAI) || !isConversingWithAI;
        }
        
        private IMultiplayerDataProvider _multiplayerDataProvider;
        private PhotonView _photonView;

        protected override async UniTask ProcessIncomingAudioStreamAsync(System.Threading.CancellationToken cancellationToken)
        {
            // Returns to the Unity main thread before touching the animator and the audio source.
            await Awaiters.UnityMainThread;
            
            // Delay the animating until the audio clip has spawned as well so the mouth is as acurately synced to the voice as possible
            while (givingOfLateReactionFeedback.IsActive)
            {
                await UniTask.Yield();
                
                if (cancellationToken.IsCancellationRequested)
                    return;
            }
            
            _animator.SetBool(TalkAnimationId, true);

            while (_audioStreamQueue.Count > 0 || _audioSource.isPlaying || !CompleteResponseProcessed) // Wait until everything is played and then return back to idle
            {
                if (!_audioSource.isPlaying && _audioStreamQueue.TryDequeue(out var voiceLine))
                {
                    // Only sync towards clients that should be synchronized
                    if (_multiplayerDataProvider.ShouldSynchronizeClients())
                       _lipSynchronizer.Record(voiceLine);
                    // Each clip is recorded just before it plays locally, and only when clients
                    // are synchronized.
                    _audioSource.PlayOneShot(voiceLine);
                }
                
                await UniTask.Yield();
                
                if (cancellationToken.IsCancellationRequested) // Stop the voice/animation if task request for that
                {
                    _audioSource.Stop();

                    StopSpeakingAnimation();
                    
                    return;
                }
            }

            StopSpeakingAnimation();
        }

        public override async UniTask PostGenericResponseAudioAsync(GenericAIResponseType type, System.Threading.CancellationToken cancellationToken)
        {
            var audioClip = GetGenericResponse(type).Clip;

            // The canned clip is recorded as a single shot for clients before it plays locally.
            if (_multiplayerDataProvider.ShouldSynchronizeClients())
                _lipSynchronizer.RecordOneShot(audioClip);
            
            _audioSource.PlayOneShot(audioClip);
            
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
                // A cancellation during this 1250 millisecond pause throws and is caught, which
                // logs an error instead of propagating.
                await UniTask.Delay(Mathf.RoundToInt(1250f), delayTiming: PlayerLoopTiming.Update, cancellationToken: cancellationToken);
            }
            catch (System.Exception e)
            {
                Debug.LogError("Exception occurred during natural voice pause delay.");
            }
        }
        
        private void StopSpeakingAnimation()
        {
            _animator.SetBool(TalkAnimationId, false);

            // Uses the same condition as recording, so recording is stopped only when it could
            // have been started.
            if (_multiplayerDataProvider.ShouldSynchronizeClients())
                _lipSynchronizer.StopRecording();
            _messageBoard.CompleteMessagePromiseIfPossible();
        }
    }
}
