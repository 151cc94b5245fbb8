using System;

namespace Echo.Scenario
{
    /// <summary>
    /// The editor's layout of a scenario: where its nodes sit and how they are connected. Stored beside the scenario itself.
    /// </summary>
    [Serializable]
    public struct ScenarioCreationData
    {
        public string scenarioIdentifier;
        public ScenarioCreationContent scenarioContent;

        public bool IsValid() => !string.IsNullOrEmpty(scenarioIdentifier);

        public ScenarioCreationData DeepCopy()
        {
            return new ScenarioCreationData
            {
                scenarioIdentifier = scenarioIdentifier,
                scenarioContent = scenarioContent.DeepCopy()
            };
        }
    }
}
