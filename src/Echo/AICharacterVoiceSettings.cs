/*
 * Looks up per-voice settings in a serialized array by exact identifier match, and the first
 * matching entry wins. An unknown identifier gives a speech boost of DEFAULT_BOOST (0) and a
 * volume of 0.
 */
using UnityEngine;

namespace Echo
{
    [CreateAssetMenu(fileName = "AICharacterVoiceSettings", menuName = "Scriptable Objects/AICharacterVoiceSettings")]
    public class AICharacterVoiceSettings : ScriptableObject
    {
        [SerializeField] private VoiceSetting[] _voiceSettings;

        private const float DEFAULT_BOOST = 0;

        [System.Serializable]
        private struct VoiceSetting
        {
            /// <summary>
            /// The lookups never read name; only identifier is compared.
            /// </summary>
            public string name;
            public string identifier;
            [Range(-1, 1)] public float speechBoost;
            [Range(0, 1)] public float volume;
        }

        public float GetSpeechBoostForIdentifier(string identifier)
        {
            for (int i = 0; i < _voiceSettings.Length; i++)
            {
                var voiceSetting = _voiceSettings[i];
                if (voiceSetting.identifier == identifier)
                {
                    return voiceSetting.speechBoost;
                }
            }

            return DEFAULT_BOOST;
        }

        public float GetVolumeForIdentifier(string identifier)
        {
            for (int i = 0; i < _voiceSettings.Length; i++)
            {
                var voiceSetting = _voiceSettings[i];
                if (voiceSetting.identifier == identifier)
                {
                    return voiceSetting.volume;
                }
            }

            // An unmatched identifier gives volume 0, while an unmatched boost falls back to the
            // named default.
            return 0;
        }
    }
}
