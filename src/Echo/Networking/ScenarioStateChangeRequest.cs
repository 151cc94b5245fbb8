/*
 * Requested scenario state changes, covering preparation, load, start, pause, continue, stop and
 * reload.
 */
namespace Echo.Networking
{
    public enum ScenarioStateChangeRequest
    {
        SCENARIO_PREPARATION_STARTED,
        SCENARIO_LOAD_STARTED,
        SCENARIO_STARTED,
        SCENARIO_PAUSED,
        SCENARIO_CONTINUED,
        SCENARIO_STOPPED,
        SCENARIO_RELOADED
    }
}
