/*
 * Groups a ScenarioData and a ScenarioCreationData in one object.
 */
using Echo.Scenario;

namespace Echo.Create.UI
{
    public class ScenarioBuildResult
    {
        public ScenarioData scenarioData;
        public ScenarioCreationData creationData;
    }
}
