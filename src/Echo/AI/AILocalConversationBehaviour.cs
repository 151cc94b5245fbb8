/*
 * Plays an AI character's voice on the local machine and drives its talk animation. Canned generic
 * responses play once and are followed by a short pause. Streamed reply clips are taken one at a
 * time from the inherited queue until the full response has been processed. Both paths check for
 * cancellation once per frame and stop the audio source when it is requested.
 */
using BNG;
using Cysharp.Threading.Tasks;
using UnityEngine;

namespace Echo.AI
{
    /// <inheritdoc cref="AIConversationBehaviour" />
    public class AILocalConversationBehaviour : AIConversationBehaviour
    {
        /// <summary>
        /// Reference to regular lip synchronizer.
        /// </summary>
        private AILocalLipSynchronizer _lipSynchronizer;
        
        protected override void Awake()
        {
            base.Awake();
            _lipSynchronizer = GetComponent<AILocalLipSynchronizer>();
        }
        
        public override async UniTask PostGenericResponseAudioAsync(GenericAIResponseType type, System.Threading.CancellationToken cancellationToken)
        {
            var audioClip = GetGenericResponse(type).Clip;
            _audioSource.PlayOneShot(audioClip);
            
            // Checks once per frame until the clip finishes. A cancellation stops the clip and
            // also skips the pause below.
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
                // Waits 1250 milliseconds after the clip ends. If cancellation happens here, the
                // delay throws, and the catch logs an error and returns normally.
                await UniTask.Delay(Mathf.RoundToInt(1250f), delayTiming: PlayerLoopTiming.Update, cancellationToken: cancellationToken);
            }
            catch (System.Exception e)
            {
                Debug.LogError("Exception occurred during natural voice pause delay.");
            }
        }

        protected override async UniTask ProcessIncomingAudioStreamAsync(System.Threading.CancellationToken cancellationToken)
        {
            // Delay the animating until the audio clip has spawned as well so the mouth is as acurately synced to the voice as possible
            while (givingOfLateReactionFeedback.IsActive)
            {
                await UniTask.Yield();
                
                if (cancellationToken.IsCancellationRequested)
                    return;
            }
            
            // Reached only after any late-reaction feedback has finished. A cancellation during
            // that wait returns before this line, so the animator and the message board are left
            // untouched.
            _animator.SetBool(TalkAnimationId, true);

            // Keeps looping even with an empty queue and a silent source while the response is
            // incomplete. For example, with 0 queued clips and CompleteResponseProcessed false, it
            // keeps yielding and waits for more clips.
            while (_audioStreamQueue.Count > 0 || _audioSource.isPlaying || !CompleteResponseProcessed) // Wait until everything is played and then return back to idle
            {
                // A clip is dequeued only while the source is silent, so queued clips play back to
                // back without overlapping.
                if (!_audioSource.isPlaying && _audioStreamQueue.TryDequeue(out var voiceLine))
                {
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
        
        /// <summary>
        /// Used by both the normal and the cancelled exits, so the message promise is completed
        /// either way.
        /// </summary>
        private void StopSpeakingAnimation()
        {
            _animator.SetBool(TalkAnimationId, false);
            _messageBoard.CompleteMessagePromiseIfPossible();
        }
    }
}
