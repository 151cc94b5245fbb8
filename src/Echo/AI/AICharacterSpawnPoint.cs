/*
 * Decides which AI characters a spawn point accepts. A requirement that is left empty accepts any
 * character, and so does a type left at -1. Every requirement that is set must equal the matching
 * field of the character data.
 */
using Echo.Scenario;
using Echo.Shared;
using UnityEngine;

namespace Echo.AI
{
    public class AICharacterSpawnPoint : EchoActorSpawnPoint
    {
        [SerializeField]
        private string _requiredCharacterIdentifier;

        [SerializeField]
        private string _requiredCharacterName;

        [SerializeField]
        private string _requiredVoiceidentifier;

        [SerializeField]
        private string _requiredLanguage;

        /// <summary>
        /// -1 means any character type. Other values are compared against the character's type enum
        /// cast to int.
        /// </summary>
        [SerializeField]
        private int _requiredCharacterType = -1;

        /// <summary>
        /// Returns true at the first set requirement that differs. For example, a point whose only
        /// requirement is language "en" rejects a "fr" character and ignores its name and voice.
        /// </summary>
        public bool DisallowsCharacter(AICharacterData data)
        {
            if (!string.IsNullOrEmpty(_requiredCharacterIdentifier) &&
                data.characterIdentifier != _requiredCharacterIdentifier)
            {
                return true;
            }

            if (!string.IsNullOrEmpty(_requiredCharacterName) &&
                data.characterContent.name != _requiredCharacterName)
            {
                return true;
            }

            if (_requiredCharacterType != -1 &&
                (int)data.characterContent.type != _requiredCharacterType)
            {
                return true;
            }

            if (!string.IsNullOrEmpty(_requiredVoiceidentifier) &&
                data.characterContent.voiceIdentifier != _requiredVoiceidentifier)
            {
                return true;
            }

            if (!string.IsNullOrEmpty(_requiredLanguage) &&
                data.characterContent.language != _requiredLanguage)
            {
                return true;
            }

            return false;
        }
    }
}
