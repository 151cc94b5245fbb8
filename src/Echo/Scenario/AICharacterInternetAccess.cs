/*
 * Serializable setting that records whether an AI character has internet access.
 */
using System;

namespace Echo.Scenario
{
    [Serializable]
    public struct AICharacterInternetAccess
    {
        public bool enabled;
    }
}
