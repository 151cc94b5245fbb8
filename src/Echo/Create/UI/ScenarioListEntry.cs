/*
 * Drives one row of a scenario list: it shows a scenario entry's title, model and date, and
 * forwards selection, duplication and deletion to the nearest parent implementing
 * IScenarioListEntryManager. SetEntryType picks which panel marks the row as selected, so it must
 * run before SetSelectedState or SelectScenario. The manager is only looked up once the component
 * is enabled.
 */
using Echo.Scenario;
using Echo.My;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Localization.Components;
using UnityEngine.Localization.Tables;

namespace Echo.Create.UI
{
    public class ScenarioListEntry : MonoBehaviour
    {
        [Header("Selection Components")]
        public Toggle toggle;
        [SerializeField] GameObject _defaultPanel;
        [SerializeField] GameObject _defaultSelectedPanel;
        [SerializeField] GameObject _conceptSelectedPanel;
        
        [Header("Entry Components")]
        [SerializeField] TMP_Text _scenarioTitle;
        [SerializeField] TMP_Text _scenarioModel;
        [SerializeField] TMP_Text _scenarioDate;
        
        [Header("Scenario Data")]
        public ScenarioEntry scenarioEntryData;

        // Private Fields
        private IScenarioListEntryManager _manager;
        private GameObject _selectionPanel;

        // Monobehaviour Functions
        private void OnEnable()
        {
            // Resolved on each enable, so a row moved under another manager and re-enabled picks
            // up the new one.
            _manager = GetComponentInParent<IScenarioListEntryManager>();
        }
        
        // Public Functions
        public void Clear()
        {
            scenarioEntryData = null;
            _scenarioTitle.text = string.Empty;
            _scenarioModel.text = string.Empty;
            _scenarioDate.text = string.Empty;
        }

        public void SetEntryData(ScenarioEntry entryData)
        {
            scenarioEntryData = entryData;
            // Model and date labels may be unassigned and are skipped then; the title label is
            // used without a check.
            SetScenarioTitle();
            if (_scenarioModel != null)
            {
                _scenarioModel.text = scenarioEntryData.modelName;
            }

            if (_scenarioDate != null)
            {
                _scenarioDate.text = scenarioEntryData.date;
            }
        }
        
        public void SetEntryType(ScenarioListFilterTypes type)
        {
            // LIVE and TEMPLATES share the default selected panel; any other value leaves the
            // previously chosen panel in place.
            switch (type)
            {
                case ScenarioListFilterTypes.LIVE:
                    _selectionPanel = _defaultSelectedPanel;
                    break;
                case ScenarioListFilterTypes.CONCEPT:
                    _selectionPanel = _conceptSelectedPanel;
                    break;
                case ScenarioListFilterTypes.TEMPLATES:
                    _selectionPanel = _defaultSelectedPanel;
                    break;
            }
        }

        public void SetEntryHeight(float height)
        {
            // Requires a LayoutElement on the same GameObject.
            var layoutElement = GetComponent<LayoutElement>();
            layoutElement.preferredHeight = height;
        }
        
        public void SelectScenario(bool isSelected)
        {
            if (isSelected)
            {
                // Selecting hands this row to the manager, while deselecting only asks it to reset
                // its display; in both cases the panels are swapped afterwards.
                _manager.SelectScenario(this);
            }
            else
            {
                _manager.ResetSelectedScenarioDisplay();
            }

            SetSelectedState(isSelected);
        }

        public void SetSelectedState(bool value)
        {
            // Exactly one of the default and selection panels is visible after this call.
            _defaultPanel.SetActive(!value);
            _selectionPanel.SetActive(value);
        }

        public void DuplicateScenario()
        {
            _manager.DuplicateScenario();
        }
        
        public void DeleteScenario()
        {
            _manager.DeleteScenario();
        }
        
        private void SetScenarioTitle()
        {
            // A title driven by a LocalizeStringEvent is left for localization to fill, so the
            // scenario title is not written over it.
            if (_scenarioTitle.GetComponent(typeof(LocalizeStringEvent)) != null)
            {
                return;
            }
            
            ScenarioContent content = scenarioEntryData.data.scenarioContent;
            // A null or empty title shows "<MISSING NAME>".
            _scenarioTitle.text = string.IsNullOrEmpty(content.meta.title) ? "<MISSING NAME>" : content.meta.title;
        }
    }
}
