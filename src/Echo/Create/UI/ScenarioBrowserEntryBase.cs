/*
 * Represents one scenario entry in a scenario browser: it holds a ScenarioEntry, finds the nearest
 * IScenarioListEntryManager among its parents when enabled, and forwards selection, duplicate,
 * template and delete requests to that manager. Subclasses override the virtual methods to fill
 * their own texts and images. SetScenarioEntryData should run before SetSelectedState, because the
 * template button reads IsConversational, which only that method sets. Disabling the object clears
 * the selected state and unchecks the toggle.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Echo.Create.UI
{
    public class ScenarioBrowserEntryBase : MonoBehaviour
    {
        #region ---------------------- PROPERTIES ----------------------

        [Header("Scenario Data")] public ScenarioEntry scenarioEntryData;

        [Header("Selection Components")]
        public Toggle scenarioEntryToggle;

        [SerializeField]
        protected GameObject _scenarioEntryButtons;

        [Header("Options")]
        [SerializeField]
        private TMP_Dropdown _optionDots;

        [SerializeField]
        private Button _templateOption;

        /// <summary>
        /// Set only by SetScenarioEntryData. It disables the template option and decides which icon
        /// the subclasses show.
        /// </summary>
        public bool IsConversational { get; private set; }

        protected IScenarioListEntryManager _scenarioEntryManager;

        #endregion // PROPERTIES

        #region ---------------------- UNITY EVENTS ----------------------

        protected virtual void OnEnable()
        {
            // Looked up again on every enable. The forwarding methods below need a manager
            // somewhere in the parent chain.
            _scenarioEntryManager = GetComponentInParent<IScenarioListEntryManager>();
        }

        private void OnDisable()
        {
            SetSelectedState(false);
            // SetIsOnWithoutNotify unchecks the toggle without invoking its onValueChanged
            // listeners.
            scenarioEntryToggle.SetIsOnWithoutNotify(false);
        }

        #endregion // UNITY EVENTS

        #region ---------------------- METHODS ----------------------

        public virtual void Clear()
        {
            // Only the reference is dropped. IsConversational keeps its last value until new data
            // is set.
            scenarioEntryData = null;
        }

        public virtual void SetScenarioEntryData(ScenarioEntry entryData)
        {
            scenarioEntryData = entryData;
            // Requires entryData and its data to be non-null.
            IsConversational = scenarioEntryData.data.IsConversational();
        }

        public virtual void SetScenarioEntryType(ScenarioListFilterType type)
        {
            // LIVE and TEMPLATES lock the options dropdown, while CONCEPT unlocks it. Any other
            // value leaves its current interactability unchanged.
            switch (type)
            {
                case ScenarioListFilterType.LIVE:
                    _optionDots.interactable = false;
                    break;
                case ScenarioListFilterType.CONCEPT:
                    _optionDots.interactable = true;
                    break;
                case ScenarioListFilterType.TEMPLATES:
                    _optionDots.interactable = false;
                    break;
            }
        }

        public virtual void SetScenarioEntryHeight(float height)
        {
            // Requires a LayoutElement on the same GameObject.
            GetComponent<LayoutElement>().preferredHeight = height;
        }

        public virtual void SelectScenario(bool isSelected)
        {
            // Selecting hands this entry to the manager. Deselecting only asks the manager to
            // reset its selected-scenario display and does not say which entry.
            if (isSelected)
            {
                _scenarioEntryManager.SelectScenario(this);
            }
            else
            {
                _scenarioEntryManager.ResetSelectedScenarioDisplay();
            }

            SetSelectedState(isSelected);
        }

        public virtual void SetSelectedState(bool value)
        {
            if (_templateOption != null)
            {
                // The value argument plays no part here: the template button is enabled for every
                // non-conversational entry, whether or not it is selected.
                _templateOption.interactable = !IsConversational;
            }
        }

        public virtual void DuplicateScenario()
        {
            // No entry is passed, so the manager decides which scenario is affected.
            _scenarioEntryManager.DuplicateScenario();
        }

        public virtual void TemplateScenario()
        {
            _scenarioEntryManager.TemplateScenario();
        }

        public virtual void DeleteScenario()
        {
            _scenarioEntryManager.DeleteScenario();
        }

        #endregion // METHODS
    }
}
