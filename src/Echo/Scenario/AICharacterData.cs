/*
 * Wraps AICharacterContent with the identifiers of the character and its assistant. FromContent
 * mints a fresh character identifier, and DeepCopy duplicates all three fields, copying the
 * content through its own DeepCopy.
 */
using System;

namespace Echo.Scenario
{
    [Serializable]
    public struct AICharacterData
    {
        public string characterIdentifier;
        public string assistantIdentifier;
        public AICharacterContent characterContent;

        /// <summary>
        /// Guid format "N" gives 32 hex digits without hyphens. assistantIdentifier stays null
        /// here.
        /// </summary>
        public static AICharacterData FromContent(AICharacterContent content)
        {
            return new AICharacterData
            {
                characterIdentifier = Guid.NewGuid().ToString("N"),
                characterContent = content
            };
        }

        public AICharacterData DeepCopy()
        {
            return new AICharacterData
            {
                characterIdentifier = characterIdentifier,
                assistantIdentifier = assistantIdentifier,
                characterContent = characterContent.DeepCopy(),
            };
        }
    }
}
