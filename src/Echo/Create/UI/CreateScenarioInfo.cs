/*
 * Fills a scenario detail panel from a ScenarioEntry and reports title and description edits
 * through two events. SetInfo must run first. It stores DisplayedEntry, which the restore methods
 * read and which a child list can reach through ICreateScenarioDisplay. It also sets the
 * conversational flag that picks the icon index on the three action buttons.
 * ToggleButtonsByListFilterType then decides which actions apply to the list the entry came from.
 * The save methods only raise events with the field text and never change DisplayedEntry, so a
 * restore brings back the text of the entry last passed to SetInfo.
 */
using System;
using Echo.Scenario;
using Echo.Shared;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Utilities.Extensions;

namespace Echo.Create.UI
{
    public class CreateScenarioInfo : MonoBehaviour, ICreateScenarioDisplay
    {
        public event Action<string> ScenarioTitleEdited;
        public event Action<string> ScenarioDescriptionEdited;

        [Header("UI Elements")]
        [SerializeField] private TMP_InputField _scenarioTitleText;
        [SerializeField] private TMP_Text _modelTitleText;
        [SerializeField] private Image _modelImage;
        [SerializeField] private Image _characterImage;
        [SerializeField] private TMP_InputField _descriptionText;

        [Header("Buttons")]
        [Space]
        [SerializeField] private GameObject[] _editTitleButtons;
        [SerializeField] private GameObject[] _editDescriptionButtons;

        [Space]
        [SerializeField] private Button _editButton;
        [SerializeField] private Button _publishButton;
        [SerializeField] private Button _unpublishButton;

        public ScenarioEntry DisplayedEntry { get; private set; }

        private bool isConversational;

        public void SetInfo(ScenarioEntry scenarioEntry)
        {
            DisplayedEntry = scenarioEntry;
            // The flag is kept in a field because ToggleButtonIconsByScenarioType reads it after
            // this method has set it.
            isConversational = DisplayedEntry.data.IsConversational();

            var scenarioContent = DisplayedEntry.data.scenarioContent;

            _scenarioTitleText.text = scenarioContent.meta.title;
            _descriptionText.text = scenarioContent.meta.description;
            _modelTitleText.text = DisplayedEntry.modelName;
            _modelImage.sprite = TextureUtility.TextureToSprite(scenarioEntry.thumbnail);

            // For non-conversational entries the image is only hidden, so it keeps whatever sprite
            // it had before.
            _characterImage.SetActive(isConversational);
            if (isConversational)
            {
                // The cast assumes every conversational entry is an AICharacterScenarioEntry; any
                // other runtime type throws InvalidCastException here.
                var AIEntry = (AICharacterScenarioEntry) scenarioEntry;
                _characterImage.sprite = AIEntry.avatarIcon;
            }

            ToggleButtonIconsByScenarioType();
        }

        public void ToggleButtonsByListFilterType(ScenarioListFilterType filterType)
        {
            // Only CONCEPT entries can be edited and published, and LIVE or TEMPLATES entries show
            // unpublish instead. Any other filter value shows neither publish nor unpublish.
            _editButton.interactable = filterType == ScenarioListFilterType.CONCEPT;

            _publishButton.gameObject.SetActive(filterType == ScenarioListFilterType.CONCEPT);
            _unpublishButton.gameObject.SetActive(filterType == ScenarioListFilterType.LIVE || filterType == ScenarioListFilterType.TEMPLATES);

            ToggleEditMode(filterType == ScenarioListFilterType.CONCEPT);
        }

        private void ToggleButtonIconsByScenarioType()
        {
            // Index 1 is used for conversational scenarios and 0 otherwise, so each ButtonIcon
            // needs at least two icons.
            _editButton.GetComponent<ButtonIcon>().SetIcon(isConversational ? 1: 0);
            _publishButton.GetComponent<ButtonIcon>().SetIcon(isConversational ? 1 : 0);
            _unpublishButton.GetComponent<ButtonIcon>().SetIcon(isConversational ? 1 : 0);
        }

        private void ToggleEditMode(bool canEdit)
        {
            // Both input fields are locked whatever canEdit is. Every edit button is hidden, and
            // then only element 0 of each array is shown again, so both arrays need at least one
            // element or the indexing throws.
            _scenarioTitleText.interactable = false;
            _descriptionText.interactable = false;

            foreach (var titleButton in _editTitleButtons)
            {
                titleButton.SetActive(false);
            }
            foreach (var descriptionButton in _editDescriptionButtons)
            {
                descriptionButton.SetActive(false);
            }

            _editTitleButtons[0].SetActive(canEdit);
            _editDescriptionButtons[0].SetActive(canEdit);
        }

        public void SaveTitle()
        {
            var newTitle = _scenarioTitleText.text;
            ScenarioTitleEdited?.Invoke(newTitle);
        }

        public void RestoreTitle()
        {
            var scenarioContent = DisplayedEntry.data.scenarioContent;
            // This reads the stored entry rather than the edited field, so unsaved typing is
            // discarded.
            _scenarioTitleText.text = scenarioContent.meta.title;
        }

        public void SaveDescription()
        {
            var newDescription = _descriptionText.text;
            ScenarioDescriptionEdited?.Invoke(newDescription);
        }

        public void RestoreDescription()
        {
            var scenarioContent = DisplayedEntry.data.scenarioContent;
            _descriptionText.text = scenarioContent.meta.description;
        }
    }
}
