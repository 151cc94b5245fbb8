/*
 * Serializable variant naming a model identifier and its model type.
 */
using System;

namespace Echo.Scenario
{
    [Serializable]
    public struct ModelVariant
    {
        public string modelIdentifier;
        public string modelType;
    }
}
