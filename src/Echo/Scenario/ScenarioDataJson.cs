/*
 * Serializable scenario record with identifiers, last update text, a published flag and a content
 * string.
 */
using System;

namespace Echo.Scenario
{
    [Serializable]
    public struct ScenarioDataJson
    {
        public string scenarioIdentifier;
        public string modelIdentifier;
        public string lastUpdated;
        public bool published;
        public string scenarioContent;
    }
}
