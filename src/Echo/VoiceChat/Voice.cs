using System;

namespace Echo.VoiceChat {
    /// <summary>
    /// Represents information about a voice connection.
    /// </summary>
    [Serializable]
    public class Voice {
        public bool isGuide;
        public string name;
        public int playerId;

        /// <summary>
        /// Whether the player is speaking. This is true if either the local player is speaking into the microphone or if a remote player is speaking.
        /// </summary>
        public virtual bool IsSpeaking { get; }

        /// <summary>
        /// Whether this player is the local player.
        /// </summary>
        public virtual bool IsMine { get; }

        /// <summary>
        /// Whether this player is disabled.
        /// </summary>
        public virtual bool IsDisabled { get; }

        /// <summary>
        /// Whether this player is muted.
        /// </summary>
        public virtual bool IsMuted { get; }

        public event Action StartedSpeaking;
        public event Action StoppedSpeaking;

        /// <summary>
        /// Disable or enable this player.
        /// </summary>
        /// <param name="value">True to disable.</param>
        public virtual void Disable(bool value) { }

        /// <summary>
        /// Mute or unmute the player.
        /// </summary>
        /// <param name="value">True to mute.</param>
        public virtual void Mute(bool value) { }

        /// <summary>
        /// Checks if events need to be triggered and triggers them.
        /// </summary>
        public virtual void UpdateEvents() { }

        protected void OnStartedSpeaking() {
            StartedSpeaking?.Invoke();
        }

        protected void OnStoppedSpeaking() {
            StoppedSpeaking?.Invoke();
        }
    }

    /// <summary>
    /// Represents information about a remote voice connection and provides additional functionality over the base Voice class.
    /// </summary>
    [Serializable]
    public class RemoteVoice : Voice {
        private Photon.Voice.Unity.Speaker _speaker;
        private UnityEngine.AudioSource _audioSource;

        private readonly float _initialVolume;
        private bool _isDisabled;


        public override bool IsSpeaking => _speaker.IsPlaying;
        public override bool IsMine => false;
        public override bool IsDisabled => _speaker == null || _isDisabled;
        public override bool IsMuted => !IsDisabled && _audioSource.volume == 0;

        public RemoteVoice(Photon.Voice.Unity.Speaker speaker) {
            _speaker = speaker;
            _audioSource = speaker.GetComponent<UnityEngine.AudioSource>();
            _initialVolume = _audioSource.volume;
        }
        
        private bool _wasSpeakerPlaying;

        public override void UpdateEvents() {
            bool isSpeakerPlaying = _speaker.IsPlaying;

            if(_wasSpeakerPlaying != isSpeakerPlaying) {
                if(isSpeakerPlaying) {
                    OnStartedSpeaking();
                }
                else {
                    OnStoppedSpeaking();
                }
            }
            
            _wasSpeakerPlaying = isSpeakerPlaying;
        }

        public override void Disable(bool value) {
            _isDisabled = value;
            _audioSource.volume = value ? 0 : _initialVolume;
        }

        public override void Mute(bool value) {
            _audioSource.volume = value ? 0 : _initialVolume;
        }

        /// <summary>
        /// Only valid for remote voices. Sets a new speaker to fetch new information.
        /// </summary>
        public void SetSpeaker(Photon.Voice.Unity.Speaker speaker) {
            _speaker = speaker;
            _audioSource = speaker.GetComponent<UnityEngine.AudioSource>();
        }
    }

    /// <summary>
    /// Represents information about a local voice connection and provides additional functionality over the base Voice class.
    /// </summary>
    [Serializable]
    public class LocalVoice : Voice {
        private readonly Photon.Voice.Unity.Recorder _recorder;

        public override bool IsSpeaking => _recorder.VoiceDetector.Detected;
        public override bool IsMine => true;
        public override bool IsDisabled => !_recorder.RecordingEnabled;
        public override bool IsMuted => !_recorder.TransmitEnabled;

        public LocalVoice(Photon.Voice.Unity.Recorder recorder) {
            _recorder = recorder;
        }

        private bool _wasVoiceDetected;

        public override void UpdateEvents() {
            bool isVoiceDetected = _recorder.VoiceDetector.Detected;

            if(_wasVoiceDetected != isVoiceDetected) {
                if(isVoiceDetected) {
                    OnStartedSpeaking();
                }
                else {
                    OnStoppedSpeaking();
                }
            }
            
            _wasVoiceDetected = isVoiceDetected;
        }

        public override void Disable(bool value) {
            _recorder.RecordingEnabled = !value;
        }

        public override void Mute(bool value) {
            _recorder.TransmitEnabled = !value;
        }
    }
}
