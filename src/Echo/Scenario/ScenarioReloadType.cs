/*
 * Reload kinds, default or restart, each with an inspector label.
 */
using UnityEngine;

namespace Echo.Scenario
{
    public enum ScenarioReloadType
    {
        [InspectorName("Default")]
        DEFAULT,
        [InspectorName("Restart")]
        RESTART
    }
}
