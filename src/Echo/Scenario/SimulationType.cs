/*
 * Source of a simulation: the scenario itself or the user.
 */
using UnityEngine;

namespace Echo.Scenario
{
    public enum SimulationType
    {
        SCENARIO_SIMULATED,
        USER_SIMULATED
    }
}
