using System;

namespace Echo.Scenario
{
    /// <summary>
    /// The node of an AI character in the scenario editor, with the saved versions of its backstory.
    /// </summary>
    [Serializable]
    public struct AICharacterCreationData
    {
        public string characterIdentifier;
        public AICharacterCreationContent characterContent;

        public AICharacterCreationData DeepCopy()
        {
            return new AICharacterCreationData
            {
                characterIdentifier = characterIdentifier,
                characterContent = characterContent.DeepCopy()
            };
        }
    }
}
