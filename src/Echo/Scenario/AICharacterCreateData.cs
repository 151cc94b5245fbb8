using System;
using Echo.AI;

namespace Echo.Scenario
{
    /// <summary>
    /// An AI character as the scenario editor places it: a type with an identifier, which becomes a character of the scenario.
    /// </summary>
    [Serializable]
    public struct AICharacterCreateData
    {
        public string characterIdentifier;
        public AICharacterType characterType;

        /// <summary>
        /// The scenario's character: the default content for this type, speaking with the given voice.
        /// </summary>
        public AICharacterData ToCharacterData(AICharacterVoice voice)
        {
            AICharacterContent content = AICharacterContent.Default;
            content.type = characterType;
            content.voiceIdentifier = voice.voiceIdentifier;
            content.language = voice.language;

            return new AICharacterData
            {
                characterIdentifier = characterIdentifier,
                characterContent = content
            };
        }
    }
}
