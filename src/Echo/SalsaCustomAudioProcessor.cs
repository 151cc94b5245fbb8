/*
 * Feeds lip-sync analysis for the SALSA component from this object's AudioSource.
 * OnAudioFilterRead copies the first channel of each audio block into a ring buffer. Initialize
 * hooks SALSA's external analysis to a method that runs SALSA's own analyzer over that buffer and
 * reshapes the result with the voice's speech boost. Voice data also sets the mixer's voice
 * volume.
 */
using Echo.AI;
using UnityEngine;
using UnityEngine.Audio;

using BuiltInSalsa = CrazyMinnow.SALSA;

namespace Echo
{
    public class SalsaCustomAudioProcessor : MonoBehaviour
    {
        private AICharacterVoice? _voiceData;
        /// <summary>
        /// Ring buffer of the latest 1024 mono samples; _bufferPointer is its next write slot and
        /// wraps to 0.
        /// </summary>
        private readonly float[] _analysisBuffer = new float[1024];

        private const float MinExponent = 0.25f;
        private const float MaxExponent = 2.5f;

        private BuiltInSalsa.Salsa _salsa;
        private int _bufferPointer;
        private const int Interleave = 1;

        private AudioSource _audio;
        private AudioMixerGroup _mixer;

        private void Awake()
        {
            _audio = GetComponent<AudioSource>();
            _mixer = _audio.outputAudioMixerGroup;
        }

        public void Initialize(BuiltInSalsa.Salsa salsa, AICharacterVoice? voiceData = default)
        {
            _salsa = salsa;
            _salsa.useExternalAnalysis = true;
            _salsa.getExternalAnalysis = GetAnalysisValueLeveragingSalsaAnalyzer;
            _voiceData = voiceData;
            if (_voiceData.HasValue)
            {
                SetAudioVolumeFromVoiceData(_voiceData.Value);
            }
        }

        public void SetAudioVolumeFromVoiceData()
        {
            if (_voiceData.HasValue)
            {
                SetAudioVolumeFromVoiceData(_voiceData.Value);
            }
        }
        
        public void SetVoiceData(AICharacterVoice voiceData)
        {
            _voiceData = voiceData;
        }

        /// <summary>
        /// Unity calls this on the audio thread; stepping by channels keeps only the first channel
        /// of each frame.
        /// </summary>
        private void OnAudioFilterRead(float[] data, int channels)
        {
            for (int i = 0; i < data.Length; i += channels)
            {
                _analysisBuffer[_bufferPointer] = data[i];
                _bufferPointer++;
                _bufferPointer %= _analysisBuffer.Length;
            }
        }

        private float GetAnalysisValueLeveragingSalsaAnalyzer()
        {
            var analysisValue = _salsa.audioAnalyzer(Interleave, _analysisBuffer);
            if (!_voiceData.HasValue) return analysisValue;
            
            analysisValue = Mathf.Clamp01(analysisValue);
            var boost = _voiceData.Value.speechBoost;
            float exponent;
            // A positive boost lowers the exponent toward 0.25 and lifts quiet values, while a
            // negative boost raises it toward 2.5. Boost 0.5 gives exponent 0.625, turning 0.4
            // into about 0.56; boost -1 gives 2.5, turning 0.4 into about 0.10.
            if (boost >= 0)
                exponent = Mathf.Lerp(1f, MinExponent, boost);
            else
                exponent = Mathf.Lerp(1f, MaxExponent, -boost);
            analysisValue = Mathf.Pow(analysisValue, exponent);
            return Mathf.Clamp01(analysisValue);
        }

        private void SetAudioVolumeFromVoiceData(AICharacterVoice voiceData)
        {
            var volume = voiceData.volume;
            if (_mixer != null)
            {
                _mixer.audioMixer.SetFloat("VoiceVolume", volume);
            }
            else
            {
                // Default output strategy as an insurance.
                _audio.volume = 1;
            }
        }
    }
}
