/*
 * Keeps a networked character's lip-sync and gaze in step with Photon Voice. The owning client
 * sends generated clips through the Recorder, either queued with Record or replacing everything
 * with RecordOneShot, and each routine turns recording off when it finishes. Other clients poll
 * the Speaker every frame. When playback starts they apply the conversation's eye-affinity
 * settings, and when it stops with zero lag they restore the defaults saved in OnInitialize. On an
 * ownership change, Salsa is pointed at the skin's source for a local owner or the speaker's
 * source for a remote owner, and the custom audio processor is recreated on that source.
 */
using System.Collections;
using System.Collections.Generic;
using CrazyMinnow.SALSA;
using Photon.Pun;
using Photon.Realtime;
using Photon.Voice.PUN;
using Photon.Voice.Unity;
using UnityEngine;

namespace Echo.AI
{
    public class AIMultiplayerAudioSynchronizer : MonoBehaviour, IAICharacterBehaviour, IAIMultiplayerBehaviour
    {
        [SerializeField]
        private AICharacterVoiceSettings _settings;
        private AICharacterComponent _characterComponent;
        private AIConversationBehaviour _conversationBehaviour;
        private SalsaCustomAudioProcessor _customAudioProcessor;
        private PhotonVoiceView _voiceView;
        private PhotonView _photonView;

        /// <summary>
        /// Clips waiting to be handed to the recorder one after another by RecordingRoutine.
        /// </summary>
        private readonly Queue<AudioClip> _audioClipsToSynchronize = new Queue<AudioClip>();

        private Salsa _salsa;
        private Eyes _eyes;
        private AudioSource _audioSourceOnSkin;
        private AudioSource _audioSourceOnSpeaker;
        /// <summary>
        /// Eye-affinity values captured in OnInitialize and put back when remote audio stops.
        /// </summary>
        private float _defaultAffinityPercentage;
        private Vector2 _defaultAffinityTimerRange;
        /// <summary>
        /// True from OnStartedReceivingAudio until OnStoppedReceivingAudio. For non-owners it also
        /// counts as busy.
        /// </summary>
        private bool _isReceivingAudio;
        private Coroutine _recordingRoutine;
        /// <summary>
        /// Set by StopRecording. RecordingRoutine ends only once this is set, the queue is empty
        /// and the recorder has stopped transmitting.
        /// </summary>
        private bool _wantsToStopRecording;
        private Coroutine _oneShotRecordingRoutine;
        /// <summary>
        /// Owner kept while Salsa had no audio source to use; OnListening retries OnOwnerChanged
        /// with it once a speaker exists.
        /// </summary>
        private Player _ownerAwaitingSpeaker;

        /// <summary>
        /// The owner counts as busy while its recorder is enabled. Other clients count as busy
        /// while the speaker plays, still has lag, or audio is flagged as being received.
        /// </summary>
        public bool IsBusy
        {
            get
            {
                if (_photonView.IsMine)
                {
                    Recorder recorderInUse = _voiceView.RecorderInUse;
                    return recorderInUse != null && recorderInUse.RecordingEnabled;
                }

                Speaker speakerInUse = _voiceView.SpeakerInUse;
                return (speakerInUse != null && (speakerInUse.IsPlaying || speakerInUse.Lag != 0)) || _isReceivingAudio;
            }
        }
        public bool IsInitializing => false;

        private void Awake()
        {
            _conversationBehaviour = GetComponent<AIConversationBehaviour>();
            _characterComponent = GetComponent<AICharacterComponent>();
            _voiceView = GetComponent<PhotonVoiceView>();
            _photonView = GetComponent<PhotonView>();
        }

        private void Update()
        {
            // Only non-owners listen, and they stop listening once the character is stopped.
            if (_photonView.IsMine || _characterComponent.State == AICharacterState.STOPPED)
                return;

            OnListening();
        }

        private void OnListening()
        {
            Speaker speakerInUse = _voiceView.SpeakerInUse;
            if (speakerInUse == null) return;

            // OnOwnerChanged clears this field, or sets it again if Salsa still has no source.
            if (_ownerAwaitingSpeaker != null)
                OnOwnerChanged(_ownerAwaitingSpeaker, null);

            // Start is flagged as soon as the speaker plays. Stop also needs the lag to reach 0,
            // so playback that pauses with lag remaining still counts as speaking.
            if (speakerInUse.IsPlaying && !_isReceivingAudio)
            {
                OnStartedReceivingAudio();
                return;
            }

            if (!speakerInUse.IsPlaying && speakerInUse.Lag == 0 && _isReceivingAudio)
            {
                OnStoppedReceivingAudio();
            }
        }

        public void OnInitialize(GameObject skin)
        {
            _eyes = skin.GetComponent<Eyes>();
            _salsa = skin.GetComponent<Salsa>();

            _audioSourceOnSkin = _characterComponent.LocalAudioSource;

            // Defaults are read after affinity is enabled, so OnStoppedReceivingAudio restores
            // exactly these values.
            _eyes.useAffinity = true;
            _defaultAffinityPercentage = _eyes.affinityPercentage;
            _defaultAffinityTimerRange = _eyes.affinityTimerRange;
        }

        public void OnConversationStart(PlayerConversationBehaviour player)
        {
        }

        public void OnConversationEnd()
        {
        }

        public void OnOwnerChanged(Player newOwner, Player previousOwner)
        {
            _ownerAwaitingSpeaker = null;
            SetAudioSourceToSynchronizeBasedOnPlayer(newOwner);
            // For a remote owner, the speaker may not exist yet and Salsa has no source. The owner
            // is kept so OnListening can finish the switch later.
            if (_salsa.audioSrc == null)
            {
                _ownerAwaitingSpeaker = newOwner;
                return;
            }
            RelocateCustomSalsaAudioProcessor();
        }

        public void OnStopBehaviour()
        {
            // Record and RecordOneShot each cancel the other's routine before starting, so at most
            // one of these is expected to be running.
            if (_recordingRoutine != null)
            {
                this.CleanupCoroutine(ref _recordingRoutine);
                _audioClipsToSynchronize.Clear();
                _wantsToStopRecording = false;
            }
            else if (_oneShotRecordingRoutine != null)
            {
                this.CleanupCoroutine(ref _oneShotRecordingRoutine);
            }

            // Recording and transmission are switched off and the clip is removed from the
            // recorder.
            if (_voiceView.RecorderInUse != null)
            {
                _voiceView.RecorderInUse.RecordingEnabled = false;
                _voiceView.RecorderInUse.TransmitEnabled = false;
                _voiceView.RecorderInUse.AudioClip = null;
            }

            // Stops playback on the receiving side as well.
            _voiceView.SpeakerInUse?.GetComponent<AudioSource>().Stop();
        }

        public bool CanBeTakenOverForConversation() => !IsBusy;

        /// <summary>
        /// Stops what's currently been recording and starts recording one shot.
        /// </summary>
        public void RecordOneShot(AudioClip clip)
        {
            if (_voiceView.RecorderInUse == null)
                return;

            if (!_voiceView.RecorderInUse.RecordingEnabled)
            {
                _voiceView.RecorderInUse.RecordingEnabled = true;
            }
            // A one-shot replaces queued playback: the queue and any pending stop request are
            // discarded.
            if (_recordingRoutine != null)
            {
                this.CleanupCoroutine(ref _recordingRoutine);
                _audioClipsToSynchronize.Clear();
                _wantsToStopRecording = false;
            }

            if (_oneShotRecordingRoutine != null)
            {
                StopCoroutine(_oneShotRecordingRoutine);
            }

            // The field is overwritten here, after the previous one-shot was stopped above.
            _oneShotRecordingRoutine = StartCoroutine(OneShotRecordingRoutine(_voiceView.RecorderInUse, clip));
        }

        /// <summary>
        /// Records the audio clip, queued in a list.
        /// </summary>
        public void Record(AudioClip clip)
        {
            if (_voiceView.RecorderInUse == null)
                return;

            if (!_voiceView.RecorderInUse.RecordingEnabled)
            {
                _voiceView.RecorderInUse.RecordingEnabled = true;
            }
            if (_oneShotRecordingRoutine != null)
                this.CleanupCoroutine(ref _oneShotRecordingRoutine);

            _audioClipsToSynchronize.Enqueue(clip);
            // Only one RecordingRoutine runs at a time; later calls just add to the queue it
            // drains.
            _recordingRoutine ??= StartCoroutine(RecordingRoutine(_voiceView.RecorderInUse));
        }

        public void StopRecording()
        {
            // Takes effect only after the queue is empty and the current clip has finished
            // transmitting.
            _wantsToStopRecording = true;
        }

        private void OnStartedReceivingAudio()
        {
            _eyes.affinityPercentage = _conversationBehaviour.AffinityPercentage;
            _eyes.affinityTimerRange = _conversationBehaviour.AffinityTimerRange;

            _isReceivingAudio = true;
        }

        private void OnStoppedReceivingAudio()
        {
            _eyes.affinityPercentage = _defaultAffinityPercentage;
            _eyes.affinityTimerRange = _defaultAffinityTimerRange;
            _isReceivingAudio = false;
        }

        /// <summary>
        /// Makes the Salsa instance synchronize the audio source based on the given player.
        /// The local player will get an audio source on the skin, the remote player will get an audio source on the speaker.
        /// </summary>
        private void SetAudioSourceToSynchronizeBasedOnPlayer(Player player)
        {
            InitializeAudioSourceOnSpeakerIfPossible();
            // A remote owner gets the speaker's source, which may still be null if no speaker
            // exists yet.
            _salsa.audioSrc = player.IsLocal ? _audioSourceOnSkin : _audioSourceOnSpeaker;
        }

        private void RelocateCustomSalsaAudioProcessor()
        {
            if (_customAudioProcessor != null)
            {
                // The processor is destroyed and re-added so it always sits on the object holding
                // Salsa's current audio source.
                Destroy(_customAudioProcessor);
            }

            string voiceIdentifier = _characterComponent.CharacterData.characterContent.voiceIdentifier;

            _customAudioProcessor = _salsa.audioSrc.gameObject.AddComponent<SalsaCustomAudioProcessor>();
            _customAudioProcessor.Initialize(_salsa, _settings, voiceIdentifier);
        }

        private void InitializeAudioSourceOnSpeakerIfPossible()
        {
            // The speaker source is configured only once; later calls return early.
            if (_audioSourceOnSpeaker != null || _voiceView.SpeakerInUse == null)
                return;

            _audioSourceOnSpeaker = _voiceView.SpeakerInUse.GetComponent<AudioSource>();
            // Fully 3D with no Doppler, and linear falloff from 1 to 15 units. For example, a
            // listener 8 units away hears about half volume, since (8-1)/(15-1) = 0.5.
            _audioSourceOnSpeaker.spatialBlend = 1f;
            _audioSourceOnSpeaker.dopplerLevel = 0f;
            _audioSourceOnSpeaker.spread = 0f;
            _audioSourceOnSpeaker.rolloffMode = AudioRolloffMode.Linear;
            _audioSourceOnSpeaker.minDistance = 1f;
            _audioSourceOnSpeaker.maxDistance = 15f;

            Transform headTransform = _characterComponent.HeadTransform;
            // Parented to the head so the remote voice comes from the character.
            _audioSourceOnSpeaker.transform.ParentAndPosition(headTransform);
        }

        private IEnumerator RecordingRoutine(Recorder recorder)
        {
            // Loops while clips are queued, while a clip is still transmitting, or until
            // StopRecording is called. A new clip is assigned only when the recorder is idle.
            while (_audioClipsToSynchronize.Count != 0 || (recorder.IsCurrentlyTransmitting || !_wantsToStopRecording))
            {
                if (!recorder.IsCurrentlyTransmitting && _audioClipsToSynchronize.TryDequeue(out AudioClip clip))
                {
                    recorder.AudioClip = clip;
                }

                yield return null;
            }

            recorder.RecordingEnabled = false;
            recorder.AudioClip = null;

            _wantsToStopRecording = false;
            // Clearing the field lets the next Record call start a fresh routine.
            _recordingRoutine = null;
        }

        private IEnumerator OneShotRecordingRoutine(Recorder recorder, AudioClip clip)
        {
            recorder.AudioClip = clip;

            // Waits at least the clip's length in frame time, and longer while the recorder is
            // still transmitting. For example, a 2.5 s clip at 60 fps takes about 150 frames.
            float playTime = clip.length;
            float time = 0f;

            while (recorder.IsCurrentlyTransmitting || time < playTime)
            {
                time += Time.deltaTime;
                yield return null;
            }

            recorder.RecordingEnabled = false;
            recorder.AudioClip = null;
            _oneShotRecordingRoutine = null;
        }
    }
}
