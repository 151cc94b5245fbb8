/*
 * List row form of the scenario browser entry. When data is set, it fills title, model name and
 * date texts and shows one icon, and selecting the row toggles its action buttons. It keeps the
 * base height handling, so rows need a LayoutElement.
 */
using TMPro;
using UnityEngine;

namespace Echo.Create.UI
{
    public class ScenarioBrowserListEntry : ScenarioBrowserEntryBase
    {
        #region ---------------------- PROPERTIES ----------------------

        [Header("Entry Icons")]
        [SerializeField]
        private GameObject[] _scenarioEntryIcons = default;

        [Header("Entry Texts")]
        [SerializeField]
        private TMP_Text _scenarioEntryTitle = default;

        [SerializeField]
        private TMP_Text _scenarioEntryModel = default;

        [SerializeField]
        private TMP_Text _scenarioEntryDate = default;

        #endregion // PROPERTIES

        #region ---------------------- UNITY EVENTS ----------------------

        protected override void OnEnable()
        {
            // Only runs the base lookup of the parent manager and adds no setup.
            base.OnEnable();
        }

        #endregion // UNITY EVENTS

        #region ---------------------- METHODS ----------------------

        public override void Clear()
        {
            base.Clear();

            _scenarioEntryTitle.text = string.Empty;
            _scenarioEntryModel.text = string.Empty;
            // Only the texts are emptied; the icons and the GameObject name keep their last
            // values.
            _scenarioEntryDate.text = string.Empty;
        }

        public override void SetScenarioEntryData(ScenarioEntry entryData)
        {
            base.SetScenarioEntryData(entryData);

            for (var i = 0; i < _scenarioEntryIcons.Length; i++)
            {
                // Element 1 is shown for conversational scenarios and element 0 otherwise; every
                // other element is hidden.
                _scenarioEntryIcons[i].SetActive(IsConversational ? i == 1 : i == 0);
            }
            // The title also renames the GameObject.
            string scenarioTitle = scenarioEntryData.data.scenarioContent.meta.title;

            // Set name
            name = scenarioTitle;

            // Set texts
            _scenarioEntryTitle.text = scenarioTitle;
            // The model name and the date are shown exactly as stored on the entry, with no
            // formatting.
            _scenarioEntryModel.text = scenarioEntryData.modelName;
            _scenarioEntryDate.text = scenarioEntryData.date;
        }

        public override void SetSelectedState(bool value)
        {
            base.SetSelectedState(value);
            // The buttons show only while the row is selected, and disabling the row hides them.
            _scenarioEntryButtons.SetActive(value);
        }

        #endregion // METHODS
    }
}
