using System;
using Echo.AI;
using Echo.Scenario;

namespace Echo.Networking
{
    /// <summary>
    /// What an app needs to know to load a scenario's scenes; shared with the Explore clients of a session as JSON.
    /// </summary>
    [Serializable]
    public struct ScenarioLoadInfo
    {
        public string scenarioTitle;
        public string scenarioIntroText;
        public string interactionType;
        public AICharacterType[] aiCharacters;
        public ModelData model;
        public ScenarioPlayMode playMode;

        public bool IsConversational()
        {
            return interactionType == ScenarioInteractionType.Conversational;
        }

        public bool UsesAICharacters()
        {
            return aiCharacters != null && aiCharacters.Length > 0;
        }
    }
}
