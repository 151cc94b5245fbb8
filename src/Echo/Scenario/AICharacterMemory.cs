/*
 * A single memory switch; Default returns a new value with memory turned off.
 */
using System;

namespace Echo.Scenario
{
    [Serializable]
    public struct AICharacterMemory
    {
        public bool enabled;

        public static AICharacterMemory Default => new AICharacterMemory { enabled = false };
    }
}
