/*
 * Holds the serializable settings for one AI character: name, kind, knowledge scope, voice,
 * personality traits, presentation, preset, memory, mail and internet options, backstory and
 * language. DeepCopy builds a fresh struct field by field, and Default supplies the starting
 * configuration for a new character.
 */
using System;
using Echo.AI;

namespace Echo.Scenario
{
    [Serializable]
    public struct AICharacterContent
    {
        public string name;
        public AICharacterType type;
        public InteractableKnowledgeType knowledgeType;
        public string voiceIdentifier;
        public AICharacterPersonality personality;
        public AICharacterPresentation presentation;
        public AICharacterPreset preset;
        public AICharacterMemory memory;
        public AICharacterMail mail;
        public AICharacterInternetAccess internet;
        public string backstory;
        public string language;

        /// <summary>
        /// Assigns every field of a new struct from this one. Struct members such as personality,
        /// memory and mail are copied by value, and the strings are shared, which has no effect
        /// because strings cannot change.
        /// </summary>
        public AICharacterContent DeepCopy()
        {
            return new AICharacterContent
            {
                name = name,
                type = type,
                knowledgeType = knowledgeType,
                voiceIdentifier = voiceIdentifier,
                personality = personality,
                presentation = presentation,
                preset = preset,
                memory = memory,
                mail = mail,
                internet = internet,
                backstory = backstory,
                language = language,
            };
        }

        /// <summary>
        /// Builds a new value on every read. presentation and internet are not set, so they keep
        /// their type's default value. The CUSTOM preset pairs with the all-fives personality from
        /// AICharacterPersonality.Default, and the language is the culture tag "nl-NL".
        /// </summary>
        public static AICharacterContent Default => new AICharacterContent
        {
            name = string.Empty,
            type = AICharacterType.TEXTGENERATION,
            knowledgeType = InteractableKnowledgeType.SCENARIO,
            voiceIdentifier = string.Empty,
            personality = AICharacterPersonality.Default,
            preset = AICharacterPreset.CUSTOM,
            memory = AICharacterMemory.Default,
            mail = AICharacterMail.Default,
            backstory = string.Empty,
            language = "nl-NL",
        };
    }
}
