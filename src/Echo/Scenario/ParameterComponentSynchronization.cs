/*
 * Whether a parameter component is synchronized through the scenario or through the network.
 */
using UnityEngine;

namespace Echo.Scenario
{
    public enum ParameterComponentSynchronization
    {
        [InspectorName("Scenario")]
        SCENARIO,
        [InspectorName("Network")] 
        NETWORK
    }
}
