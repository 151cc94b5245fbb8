/*
 * Serializable scenario identifier paired with its content string, used for creation.
 */
using System;

namespace Echo
{
    [Serializable]
    public struct ScenarioCreationDataJson
    {
        public string scenarioIdentifier;
        public string scenarioContent;
    }
}
