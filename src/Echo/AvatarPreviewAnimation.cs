/*
 * Plays a voice clip on a preview avatar, with lip sync through the SALSA audio processor, eyes
 * aimed at the camera, and a talk animator flag that stays set while the audio plays. Setup
 * assigns the animator controller and the look target; Play applies the voice's data and starts
 * the clip.
 */
using UnityEngine;

using CrazyMinnow.SALSA;
using Echo.AI;

namespace Echo
{
    public class AvatarPreviewAnimation : MonoBehaviour
    {
        [SerializeField] private string _talkAnimationParameter = "Talk";
        
        private AudioSource _audioSource;
        private SalsaCustomAudioProcessor _processor;
        private Animator _animator;
        private Eyes _eyes;
        
        private void Awake()
        {
            _audioSource = GetComponent<AudioSource>();
            _animator = GetComponent<Animator>();
            _processor = GetComponent<SalsaCustomAudioProcessor>();
            _eyes = GetComponent<Eyes>();
        }

        private void Start()
        {
            var salsa = GetComponent<Salsa>();
            // The processor is bound to the Salsa component in Start, after Awake has cached the
            // other components.
            _processor.Initialize(salsa);
        }

        public void Setup(Transform cameraTransform, RuntimeAnimatorController controller)
        {
            _eyes.lookTarget = cameraTransform;
            _eyes.useAffinity = true;
            _eyes.affinityPercentage = 0.85f;
            _animator.runtimeAnimatorController = controller;
        }

        public void Play(AudioClip clip, string voiceIdentifier)
        {
            // Any clip already playing is stopped, so the new one starts from the beginning.
            if (_audioSource.isPlaying)
                _audioSource.Stop();
            
            // Voice data for the identifier configures the processor and sets its volume before
            // the clip starts.
            AICharacterVoice voice = EchoCreate.ai.GetLoadedVoiceDataById(voiceIdentifier);
            _processor.SetVoiceData(voice);
            _processor.SetAudioVolumeFromVoiceData();
            
            _audioSource.clip = clip;
            _audioSource.Play();
            StartCoroutine(AnimateWhileSpeaking());
        }

        /// <summary>
        /// Sets the talk flag every frame while the audio plays, and clears it once playback ends.
        /// </summary>
        private System.Collections.IEnumerator AnimateWhileSpeaking()
        {
            while (_audioSource.isPlaying)
            {
                _animator.SetBool(_talkAnimationParameter, true);
                yield return new WaitForEndOfFrame();
            }

            _animator.SetBool(_talkAnimationParameter, false);
        }
    }
}
