/*
 * Sets up lip sync when the character initializes and otherwise does nothing. It hooks the skin's
 * SALSA component to the custom processor on the character's audio source, using voice data looked
 * up by the character's voice identifier, and turns on eye affinity.
 */
using CrazyMinnow.SALSA;
using Echo.Scenario;
using Echo.Shared;
using UnityEngine;

namespace Echo.AI
{
    /// <summary>
    /// Default lip-sync provider.
    /// </summary>
    public class AILocalLipSynchronizer : MonoBehaviour, IAICharacterBehaviour
    {
        /// <summary>
        /// Always false, so this behaviour never holds up the character's busy or initializing
        /// checks.
        /// </summary>
        public bool IsBusy => false;
        
        public bool IsInitializing => false;
        
        /// <summary>
        /// Custom processor provided to Salsa component.
        /// </summary>
        private SalsaCustomAudioProcessor _customAudioProcessor;
        
        public void OnInitialize(GameObject skin)
        {
            var salsa = skin.GetComponent<Salsa>();
            var component = GetComponent<AICharacterComponent>();
            var voiceIdentifier = component.CharacterData.characterContent.voiceIdentifier;
            var voiceData = TaggedGameObjects.AI.GetComponent<IAIDataProvider>(true).GetLoadedVoiceDataById(voiceIdentifier);
            
            _customAudioProcessor = component.LocalAudioSource.gameObject.GetComponent<SalsaCustomAudioProcessor>();
            
            _customAudioProcessor.Initialize(salsa, voiceData);

            var eyes = skin.GetComponent<Eyes>();
            eyes.useAffinity = true;
        }

        public void OnConversationStart(IPlayerConversationBehaviour player)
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
