/*
 * Scenario lifecycle states, from initializing default and scenario values through countdown,
 * start, pause, continue, finish and stop.
 */
namespace Echo.Scenario
{
    public enum ScenarioState
    {
        NONE,
        INITIALIZING_DEFAULT_VALUES,
        INITIALIZED_DEFAULT_VALUES,
        INITIALIZING_SCENARIO_VALUES,
        INITIALIZED_SCENARIO_VALUES,
        COUNTDOWN,
        ABORTING,
        STARTING,
        STARTED,
        PAUSED,
        CONTINUED,
        FINISHING,
        STOPPING,
        STOPPED,
        RELOADED
    }
}
