/*
 * Actions on a scenario list: selecting an entry, resetting the shown selection, duplicating,
 * templating and deleting.
 */
using UnityEngine;

namespace Echo.Create.UI
{
    public interface IScenarioListEntryManager
    {
        void SelectScenario(ScenarioBrowserEntryBase scenarioEntry);
        void ResetSelectedScenarioDisplay();
        void DuplicateScenario();
        void TemplateScenario();
        void DeleteScenario();

	}
}
