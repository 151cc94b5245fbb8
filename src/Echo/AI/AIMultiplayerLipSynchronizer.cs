/*
 * Drives SALSA lip sync and eye behaviour for an AI character whose speech travels over Photon
 * Voice. On the client that owns the PhotonView, speech clips are fed into the Recorder, either
 * queued through Record until StopRecording or sent singly with RecordOneShot. Other clients poll
 * the Speaker in Update and switch the Eyes affinity to conversation values while audio arrives.
 * Awake and OnInitialize must run before OnOwnerChanged, which picks Salsa's audio source and
 * rebuilds the custom audio processor on it.
 */
using System.Collections;
using System.Collections.Generic;
using CrazyMinnow.SALSA;
using Echo.Shared;
using Photon.Pun;
using Photon.Realtime;
using Photon.Voice.PUN;
using Photon.Voice.Unity;
using UnityEngine;


namespace Echo.AI
{
    /// <summary>
    /// A lipsynchronizer that uses audio recordings for character lip synchronization. 
    /// Audio recordings will be transmitted over the network.
    /// </summary>
    public class AIMultiplayerLipSynchronizer : MonoBehaviour, IAICharacterBehaviour, IAIMultiplayerBehaviour
    {
        private AICharacterComponent    _characterComponent;
        private AIConversationBehaviour _conversationBehaviour;
        private SalsaCustomAudioProcessor _customAudioProcessor;
        private IAIDataProvider _dataProvider;
        private PhotonVoiceView _voiceView;
        private PhotonView      _photonView;
        
        private Salsa           _salsa;
        private Eyes            _eyes;
        private AudioSource     _audioSourceOnSkin;
        private AudioSource     _audioSourceOnSpeaker;
        /// <summary>
        /// Holds the clips waiting for RecordingRoutine in arrival order; the queue is cleared
        /// whenever that routine is cancelled.
        /// </summary>
        private readonly Queue<AudioClip> _audioClipsToSynchronize = new Queue<AudioClip>();
        private float           _defaultAffinityPercentage;
        private Vector2         _defaultAffinityTimerRange;
        private bool            _isReceivingAudio;
        private Coroutine       _recordingRoutine;
        /// <summary>
        /// Set by StopRecording; it lets RecordingRoutine end once the queue is drained, and it is
        /// reset when that routine ends or is cancelled.
        /// </summary>
        private bool            _wantsToStopRecording;
        private Coroutine       _oneShotRecordingRoutine;


        /// <summary>
        /// On the owner, busy while a recorder exists with recording enabled, which lasts until a
        /// recording coroutine finishes or OnStopBehaviour disables it. Elsewhere, busy while the
        /// speaker plays, still reports lag, or the receiving flag is still set.
        /// </summary>
        public bool IsBusy
        {
            get 
            { 
                // If we are the authoritative lip synchroniyer, our recorder tells us if we are still busy
                if (_photonView.IsMine)
                {
                    var recorder = _voiceView.RecorderInUse;
                    return recorder != null && recorder.RecordingEnabled;
                }
                // Otherwise the speaker tells us if we are busy
                var speaker = _voiceView.SpeakerInUse;
                return (speaker != null && (speaker.IsPlaying || speaker.Lag != 0)) || _isReceivingAudio;
            }
        }
        
        public bool IsInitializing => false;


        private void Awake()
        {
            _conversationBehaviour = GetComponent<AIConversationBehaviour>();
            _characterComponent    = GetComponent<AICharacterComponent>();
            _voiceView             = GetComponent<PhotonVoiceView>();
            _photonView            = GetComponent<PhotonView>();
            _dataProvider          = TaggedGameObjects.AI.GetComponent<IAIDataProvider>(true);
        }

        private void Update()
        {
            // The owner transmits rather than listens, and a stopped character ignores incoming
            // audio, so only listening clients poll each frame.
            if (_photonView.IsMine || _characterComponent.State == AICharacterState.STOPPED)
            {
                return;
            }

            OnListening();
        }

        private void OnListening()
        {
            var speaker = _voiceView.SpeakerInUse;
            if (speaker == null)
            {
                return;
            }

            // Edge-triggered: start fires once when playback begins, and stop fires only after
            // playback and lag have both reached zero, so short gaps with buffered audio keep the
            // conversation eye settings.
            if (speaker.IsPlaying && !_isReceivingAudio)
            {
                OnStartedReceivingAudio();
            }
            else if (!speaker.IsPlaying && speaker.Lag == 0 && _isReceivingAudio)
            {
                OnStoppedReceivingAudio();
            }
        }

        /// <summary>
        /// Expects the skin to carry Eyes and Salsa; the defaults are read after affinity is
        /// enabled so OnStoppedReceivingAudio can restore them.
        /// </summary>
        public void OnInitialize(GameObject skin)
        {
            _eyes        = skin.GetComponent<Eyes>();
            _salsa       = skin.GetComponent<Salsa>();
            _audioSourceOnSkin = _characterComponent.LocalAudioSource;

            _eyes.useAffinity               = true;
            _defaultAffinityPercentage      = _eyes.affinityPercentage;
            _defaultAffinityTimerRange      = _eyes.affinityTimerRange;
        }

        public void OnConversationStart(IPlayerConversationBehaviour player)
        {
            
        }
        
        public void OnConversationEnd()
        {
            
        }
        
        public void OnOwnerChanged(Player newOwner, Player previousOwner)
        {
            // The audio source must be chosen first, because RelocateCustomSalsaAudioProcessor
            // reads _salsa.audioSrc to decide where the processor goes.
            SetAudioSourceToSynchronizeBasedOnPlayer(newOwner);
            RelocateCustomSalsaAudioProcessor();
        }

        public void OnStopBehaviour()
        {
            // The two record methods cancel each other's coroutine, hence the else branch;
            // cancelling the queued one also drops its clips and its stop request.
            if (_recordingRoutine != null)
            {
                MonoBehaviourUtility.CleanupCoroutine(this, ref _recordingRoutine);
                _audioClipsToSynchronize.Clear();
                _wantsToStopRecording = false;
            }
            else if (_oneShotRecordingRoutine != null)
            {
                MonoBehaviourUtility.CleanupCoroutine(this, ref _oneShotRecordingRoutine);
            }

            // A cancelled coroutine never reaches its own cleanup, so the recorder is returned to
            // idle here.
            var recorder = _voiceView.RecorderInUse;
            if (recorder != null)
            {
                recorder.RecordingEnabled = false;
                recorder.TransmitEnabled  = false;
                recorder.AudioClip        = null;
            }

            var speaker = _voiceView.SpeakerInUse;
            if (speaker != null)
            {
                speaker.GetComponent<AudioSource>().Stop();
            }
        }
                
        public bool CanBeTakenOverForConversation()
        {
            return !IsBusy;
        }
        
        /// <summary>
        /// Cancels any queued recording and replaces an earlier one-shot; StopCoroutine skips the
        /// old routine's cleanup, so recording stays enabled for the new clip.
        /// </summary>
        public void RecordOneShot(AudioClip clip)
        {
            var recorder = _voiceView.RecorderInUse;
            if (recorder == null)
            {
                return;
            }
            
            if (!recorder.RecordingEnabled)
            {
                recorder.RecordingEnabled = true;
            }

            if (_recordingRoutine != null)
            {
                MonoBehaviourUtility.CleanupCoroutine(this, ref _recordingRoutine);
                _audioClipsToSynchronize.Clear();
                _wantsToStopRecording = false;
            }

            if (_oneShotRecordingRoutine != null)
            {
                StopCoroutine(_oneShotRecordingRoutine);
            }

            _oneShotRecordingRoutine = StartCoroutine(OneShotRecordingRoutine(recorder, clip));
        }

        /// <summary>
        /// A running RecordingRoutine picks up the queued clip on a later frame; otherwise a new
        /// routine is started. StopRecording lets it end afterwards.
        /// </summary>
        public void Record(AudioClip clip)
        {
            var recorder = _voiceView.RecorderInUse;
            if (recorder == null)
            {
                return;
            }
            
            if (!recorder.RecordingEnabled)
            {
                recorder.RecordingEnabled = true;
            }

            if (_oneShotRecordingRoutine != null)
            {
                MonoBehaviourUtility.CleanupCoroutine(this, ref _oneShotRecordingRoutine);
            }
            
            _audioClipsToSynchronize.Enqueue(clip);

            if (_recordingRoutine == null)
            {
                _recordingRoutine = StartCoroutine(RecordingRoutine(recorder));
            }
        }

        /// <summary>
        /// Does not stop at once; RecordingRoutine exits only after every queued clip has been
        /// sent.
        /// </summary>
        public void StopRecording()
        {
            _wantsToStopRecording = true;
        }

        private void OnStartedReceivingAudio()
        {
            _eyes.affinityPercentage = _conversationBehaviour.AffinityPercentage;
            _eyes.affinityTimerRange = _conversationBehaviour.AffinityTimerRange;

            _isReceivingAudio        = true;
        }
        
        private void OnStoppedReceivingAudio()
        {
            _eyes.affinityPercentage = _defaultAffinityPercentage;
            _eyes.affinityTimerRange = _defaultAffinityTimerRange;
            
            _isReceivingAudio = false;
        }

        private void SetAudioSourceToSynchronizeBasedOnPlayer(Player player)
        {
            InitializeAudioSourceOnSpeakerIfPossible();
            // A local owner plays speech on the skin's own source, while other players hear it
            // through the Photon Voice speaker, so Salsa analyses the matching one.
            _salsa.audioSrc = player.IsLocal ? _audioSourceOnSkin : _audioSourceOnSpeaker;
        }

        private void RelocateCustomSalsaAudioProcessor()
        {
            // The earlier processor is destroyed first so that at most one exists; with no source,
            // none is recreated.
            if (_customAudioProcessor != null)
            {
                Destroy(_customAudioProcessor);
            }

            if (_salsa.audioSrc == null)
            {
                return;
            }

            // The processor goes on the GameObject of Salsa's source and is initialised with the
            // voice data loaded for this character's voice identifier.
            var voiceIdentifier   = _characterComponent.CharacterData.characterContent.voiceIdentifier;
            var loadedData        = _dataProvider.GetLoadedVoiceDataById(voiceIdentifier);
            _customAudioProcessor = _salsa.audioSrc.gameObject.AddComponent<SalsaCustomAudioProcessor>();
            _customAudioProcessor.Initialize(_salsa, loadedData);
        }
        
        private void InitializeAudioSourceOnSpeakerIfPossible()
        {
            // Set up lip synchronization if we don't have it already
            if (_audioSourceOnSpeaker != null || _voiceView.SpeakerInUse == null)
            {
                return;
            }
            
            _audioSourceOnSpeaker                = _voiceView.SpeakerInUse.GetComponent<AudioSource>();
            // Makes the speaker fully 3D with no doppler or spread and a linear falloff from 1 to
            // 15 units, attached under the head below.
            _audioSourceOnSpeaker.spatialBlend   = 1.0f;
            _audioSourceOnSpeaker.dopplerLevel   = 0.0f;
            _audioSourceOnSpeaker.spread         = 0.0f;
            _audioSourceOnSpeaker.rolloffMode    = AudioRolloffMode.Linear;
            _audioSourceOnSpeaker.minDistance    = 1.0f;
            _audioSourceOnSpeaker.maxDistance    = 15.0f;

            var audioParent = _characterComponent.HeadTransform;
            var audioTransform = _audioSourceOnSpeaker.transform;

            TransformUtility.ParentAndPosition(audioTransform, audioParent);
        }

        /// <summary>
        /// Feeds queued clips to the recorder one after another; a new clip is assigned only on a
        /// frame when the recorder reports it is not transmitting.
        /// </summary>
        private IEnumerator RecordingRoutine(Recorder recorder)
        {
            // For example, Record(A), Record(B), then StopRecording() ends the loop only after
            // both clips have been sent and transmission stops.
            while (_audioClipsToSynchronize.Count > 0 || recorder.IsCurrentlyTransmitting || !_wantsToStopRecording)
            {
                if (!recorder.IsCurrentlyTransmitting && _audioClipsToSynchronize.TryDequeue(out var clip))
                {
                    recorder.AudioClip = clip;
                }

                yield return null;
            }
            
            recorder.RecordingEnabled = false;
            recorder.AudioClip        = null;
            _wantsToStopRecording = false;
            _recordingRoutine     = null;
        }

        /// <summary>
        /// Waits at least the clip's length: a 2.5 second clip at 60 frames per second keeps the
        /// loop going for about 150 frames, or longer while still transmitting.
        /// </summary>
        private IEnumerator OneShotRecordingRoutine(Recorder recorder, AudioClip clip)
        {
            recorder.AudioClip = clip;

            var playTime = clip.length;
            var time = 0.0f;
            while (recorder.IsCurrentlyTransmitting || time < playTime)
            {
                time += Time.deltaTime;
                yield return null;
            }
            
            recorder.RecordingEnabled = false;
            recorder.AudioClip        = null;
            _oneShotRecordingRoutine = null;
        }
    }
}
