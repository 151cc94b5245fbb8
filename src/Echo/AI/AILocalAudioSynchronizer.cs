/*
 * Sets up lip-sync and gaze for a character whose speech plays only on the local audio source.
 * OnInitialize passes the skin's Salsa, the serialized voice settings and the voice identifier to
 * the audio processor, and turns on eye affinity. The conversation and stop hooks are empty, and
 * the behaviour never reports itself busy or initializing.
 */
using CrazyMinnow.SALSA;
using Echo.Scenario;
using UnityEngine;

namespace Echo.AI
{
    public class AILocalAudioSynchronizer : MonoBehaviour, IAICharacterBehaviour
    {
        [SerializeField]
        private AICharacterVoiceSettings _settings;
        private SalsaCustomAudioProcessor _customAudioProcessor;

        public bool IsBusy => false;
        public bool IsInitializing => false;

        public void OnInitialize(GameObject skin)
        {
            Salsa salsa = skin.GetComponent<Salsa>();
            AICharacterComponent characterComponent = GetComponent<AICharacterComponent>();
            AICharacterData characterData = characterComponent.CharacterData;

            // The processor is fetched, not added, so the object holding the local audio source
            // must already carry a SalsaCustomAudioProcessor.
            _customAudioProcessor = characterComponent.LocalAudioSource.gameObject.GetComponent<SalsaCustomAudioProcessor>();
            _customAudioProcessor.Initialize(salsa, _settings, characterData.characterContent.voiceIdentifier);

            Eyes eyes = skin.GetComponent<Eyes>();
            eyes.useAffinity = true;
        }

        public void OnConversationStart(PlayerConversationBehaviour player)
        {
        }

        public void OnConversationEnd()
        {
        }

        public void OnStopBehaviour()
        {
        }
    }
}
