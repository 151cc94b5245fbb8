/*
 * Scenario access contract that raises events on evaluation and reset, serves player data and
 * reload requests, and finds parameters and interactables by identifier and title.
 * CompareToScenarioValue checks a stored parameter against a JSON value using a
 * ComparisonOperator.
 */
using Newtonsoft.Json.Linq;
using System;

namespace Echo.Scenario
{
    public interface IScenarioDataProvider
    {
        event Action<SimulationType> ScenarioEvaluated;
        event Action ScenarioReset;

        ScenarioPlayerData GetPlayerData();
        void RequestReload(ScenarioReloadType reloadType);
        bool CanInteractWithScenario();
        bool CompareToScenarioValue(string interactableIdentifier, string parameterTitle, ComparisonOperator comparison,
            JValue value);
        ParameterInstance GetParameter(string interactableIdentifier, string parameterTitle);

        InteractableInstance[] GetInteractables();
    }
}
