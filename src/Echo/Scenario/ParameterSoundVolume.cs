/*
 * Maps a float parameter onto an AudioSource's volume. Change requests and OnContinue apply the
 * current value. OnPause and OnStop silence the source by zeroing the volume without stopping it.
 * For sources that do not play on awake, the value also starts or stops playback.
 */
using UnityEngine;

namespace Echo.Scenario
{
    public class ParameterSoundVolume : ParameterComponent<FloatInstance>
    {
        [Header("Graphic Values")]
        [SerializeField] private AudioSource _audioSource;

        private void OnValidate()
        {
            if (!Application.isPlaying || Instance.Controller == ParameterController.NONE)
                return;

            var change = ParameterStateChange.Editor(Instance.ControllerActorNumber);
            OnChangeStateRequest(change);
        }

        public override void OnChangeStateRequest(ParameterStateChange change)
        {
            UpdateVolume();
        }

        public override void OnPause()
        {
            base.OnPause();
            // Only the volume is zeroed, so the clip keeps playing silently; OnContinue puts the
            // parameter value back.
            _audioSource.volume = 0f;
        }

        public override void OnContinue()
        {
            base.OnContinue();
            UpdateVolume();
        }

        public override void OnStop()
        {
            base.OnStop();
            _audioSource.volume = 0f;
        }

        private void UpdateVolume()
        {
            var volume = Instance.currentValue;
            
            SetAudioSourceVolume(volume);

            // PlayOnAwake does not have to be checked for when state changes are offline. The sounds will play automatically.
            if (!_audioSource.playOnAwake)
                EnsureCorrectAudioSourceStateBasedOnVolume(volume);
        }

        private void SetAudioSourceVolume(float volume)
        {
            _audioSource.volume = volume;
        }

        private void EnsureCorrectAudioSourceStateBasedOnVolume(float volume)
        {
            // At zero or below, a playing source is stopped; above zero, an idle source is
            // started, e.g. raising the value from 0 to 0.4 calls Play. Every other combination
            // changes nothing.
            switch (volume)
            {
                case <= 0 when _audioSource.isPlaying:
                    _audioSource.Stop();
                    break;
                
                case > 0 when !_audioSource.isPlaying:
                    _audioSource.Play();
                    break;
            }
        }
    }
}
