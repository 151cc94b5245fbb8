/*
 * Backs one tile in a scenario list. SetEntryData stores an AICharacterScenarioEntry and fills in
 * the tile's title, description, thumbnail and avatar icon. The button handlers then pass this
 * tile, or its entry, to the MyEchoMenuManager found in a parent during Awake, to select, edit or
 * delete the scenario. SetEntryData must run before any handler, because the handlers read the
 * stored entry.
 */
using System.Diagnostics;

using UnityEngine;
using UnityEngine.UI;

using TMPro;

using Echo.Scenario;
using Echo.Shared;

using Debug = UnityEngine.Debug;

namespace Echo.My.UI
{
    public class MyEchoScenarioListEntry : MonoBehaviour
    {
        [Header("Tile Components")]
        [SerializeField] Image _scenarioModelImage;
        [SerializeField] Image _scenarioCharacterImage;
        [SerializeField] TMP_Text _scenarioCharacterNameText;
        [SerializeField] TMP_Text _scenarioSummaryText;
        [SerializeField] GameObject _buttons;

        private AICharacterScenarioEntry _scenarioEntryData;
        public AICharacterScenarioEntry EntryData {  get { return _scenarioEntryData; } }

        private MyEchoMenuManager _menuManager;

        private void Awake()
        {
            // The manager is looked up once. If the tile is not under a MyEchoMenuManager, this is
            // null and every button handler fails with a null reference.
            _menuManager = GetComponentInParent<MyEchoMenuManager>();
        }

        public void SelectScenario()
        {
            Debug.Log($"Selected scenario: {_scenarioEntryData.data.scenarioContent.meta.title}");
            _menuManager.Dashboard.SetSelectedScenario(this);
        }

        public void SetEntryData(AICharacterScenarioEntry entryData)
        {
            _scenarioEntryData = entryData;

            SetNameAndSummary();

            _scenarioModelImage.sprite = entryData.thumbnail.TextureToSprite();
            _scenarioCharacterImage.sprite = entryData.avatarIcon;
        }

        public void EditScenario()
        {
            // The tile's buttons are hidden before the wizard opens on this entry.
            _buttons.SetActive(false);
            _menuManager.OpenScenarioWizardInEditingMode(_scenarioEntryData);
        }

        public void DeleteScenario()
        {
            _menuManager.Dashboard.DeleteScenario(this);
        }

        private void SetNameAndSummary()
        {
            var scenarioContent = _scenarioEntryData.data.scenarioContent;
            _scenarioCharacterNameText.text =
                string.IsNullOrEmpty(scenarioContent.meta.title) ? "<MISSING NAME>" : scenarioContent.meta.title;
            _scenarioSummaryText.text = scenarioContent.meta.description;
        }

        public static string GetDisplayNameForAICharacterPreset(AICharacterPreset preset)
        {
            // Only CUSTOM and INSTRUCTOR have labels; every other preset gives an empty string.
            return preset switch
            {
                AICharacterPreset.CUSTOM => "Custom Preset",
                AICharacterPreset.INSTRUCTOR => "Instructor",
                _ => "",
            };
        }
    }
}
