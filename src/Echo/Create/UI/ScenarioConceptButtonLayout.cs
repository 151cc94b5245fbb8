/*
 * Sets which of a scenario's edit, live and template buttons can be pressed, based on whether
 * creation data is found for the scenario.
 */
using Echo.Scenario;
using UnityEngine;
using UnityEngine.UI;

namespace Echo.Create.UI
{
    public class ScenarioConceptButtonLayout : MonoBehaviour
    {
        [SerializeField] private Button _editButton;
        [SerializeField] private Button _liveButton;
        [SerializeField] private Button _templateButton;


        public void SetInteractAbilityForScenario(ScenarioEntry scenarioEntry)
        {
            ScenarioCreationData scenarioCreationData = EchoCreate.scenarios.GetCreationDataByIdentifier(scenarioEntry.data.scenarioIdentifier);

            // An empty identifier in the returned creation data marks a scenario without creation
            // data. Such a scenario can still go live but cannot be edited or used as a template.
            if (string.IsNullOrEmpty(scenarioCreationData.scenarioIdentifier))
            {
                _editButton.interactable = false;
                _liveButton.interactable = true;
                _templateButton.interactable = false;
                return;
            }

            _editButton.interactable = true;
            _liveButton.interactable = true;
            _templateButton.interactable = true;
        }
    }
}
