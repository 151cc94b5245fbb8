/*
 * Scenario identifier together with its timing data for one play-through.
 */
namespace Echo.Scenario.Progress
{
    public struct PlayThroughContent
    {
        public string scenarioIdentifier;
        public PlayThroughTimingData timings;
    }

}
