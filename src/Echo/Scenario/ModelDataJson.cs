/*
 * Serializable model identifier paired with its content string.
 */
using System;

namespace Echo.Scenario
{
    [Serializable]
    public struct ModelDataJson
    {
        public string modelIdentifier;
        public string modelContent;
    }
}
