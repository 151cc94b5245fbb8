/*
 * Grid tile form of the scenario browser entry. When data is set, it fills a title, a description
 * summary and a thumbnail sprite, and for conversational scenarios it also shows a character
 * avatar. Selecting the tile shows or hides its action buttons, on top of the base template-button
 * handling. Height requests are ignored.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Echo.Shared;

namespace Echo.Create.UI
{
    public class ScenarioBrowserGridEntry : ScenarioBrowserEntryBase
    {
        #region ---------------------- PROPERTIES ----------------------

        [Header("Entry Icon Components")]
        [SerializeField]
        private GameObject[] _scenarioEntryIcons = default;

        [Header("Entry Texts")]
        [SerializeField]
        private TMP_Text _scenarioEntryTitle = default;

        [SerializeField]
        private TMP_Text _scenarioEntrySummary = default;

        [Header("Entry Images")]
        [SerializeField]
        private Image _scenarioEntryModelImage = default;

        [SerializeField]
        private Image _scenarioEntryCharacterImage = default;

        #endregion // PROPERTIES

        #region ---------------------- METHODS ----------------------

        public override void Clear()
        {
            base.Clear();

            _scenarioEntryTitle.text = string.Empty;
            _scenarioEntrySummary.text = string.Empty;
        }

        public override void SetScenarioEntryData(ScenarioEntry entryData)
        {
            base.SetScenarioEntryData(entryData);

            for (var i = 0; i < _scenarioEntryIcons.Length; i++)
            {
                // Exactly one icon is shown: element 1 for conversational scenarios, element 0
                // otherwise. For example, with three icons and a non-conversational entry, only
                // the first icon is active.
                _scenarioEntryIcons[i].SetActive(IsConversational ? i == 1 : i == 0);
            }

            // The title also renames the GameObject, so the tile appears under its scenario title
            // in the hierarchy.
            string scenarioTitle = scenarioEntryData.data.scenarioContent.meta.title;

            // Set name
            name = scenarioTitle;

            // Set Texts
            _scenarioEntryTitle.text = scenarioTitle;
            _scenarioEntrySummary.text = scenarioEntryData.data.scenarioContent.meta.description;

            // Set images
            _scenarioEntryModelImage.sprite = entryData.thumbnail.TextureToSprite();
            // The avatar image is hidden for non-conversational entries, and its sprite is then
            // left as it was.
            _scenarioEntryCharacterImage.gameObject.SetActive(IsConversational);
            if (IsConversational)
            {
                // The cast expects every conversational entry to be an AICharacterScenarioEntry;
                // any other type throws InvalidCastException here.
                _scenarioEntryCharacterImage.sprite = ((AICharacterScenarioEntry)entryData).avatarIcon;
            }
        }

        /// <summary>
        /// Does nothing and skips the base LayoutElement lookup, so grid tiles need no
        /// LayoutElement.
        /// </summary>
        public override void SetScenarioEntryHeight(float height)
        {
        }

        public override void SetSelectedState(bool value)
        {
            base.SetSelectedState(value);
            // Action buttons are visible only while the tile is selected, and OnDisable hides them
            // again by passing false.
            _scenarioEntryButtons.SetActive(value);
        }

        #endregion // METHODS
    }
}
