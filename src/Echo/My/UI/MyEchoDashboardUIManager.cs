/*
 * Shows the signed-in user's conversational scenarios in a tile list and lets the user delete one
 * after confirming in a popup. On enable, and again in the callback run after a deletion, a
 * coroutine sets the tile list to its loading style, downloads the scenarios, rebuilds
 * scenarioList and then asks the tile list to fill itself. Each entry joins a scenario with its
 * environment model and with the preview model matching its first AI character's type. Deletion
 * removes the characters' assistants before the scenario itself.
 */
using System.Collections;
using System.Collections.Generic;
using Echo.AI;
using Echo.Scenario;
using Echo.Shared.Settings;
using UnityEngine;
using UnityEngine.Localization;

namespace Echo.My.UI
{
    /// <summary>
    /// Manages the My ECHO dashboard UI.
    /// </summary>
    public class MyEchoDashboardUIManager : MonoBehaviour
    {
        [Header("Scenario List")]
        [SerializeField] private MyEchoScenarioTileList _scenarioTileList;

        [Header("Placeholders")]
        [SerializeField] private Sprite _defaultCharacterIcon;

        [Header("Localization Strings")]
        [SerializeField] private LocalizedString _popupDeleteTitle;
        [SerializeField] private LocalizedString _popupDeleteText;
        [SerializeField] private LocalizedString _popupDeletingText;

        /// <summary>
        /// The user's conversational scenarios, as the tile list shows them.
        /// </summary>
        public readonly List<AICharacterScenarioEntry> scenarioList = new List<AICharacterScenarioEntry>();

        private MyEchoMenuManager _menuManager;
        private MyEchoScenarioListEntry _selectedScenario;

        void Awake()
        {
            _menuManager = GetComponentInParent<MyEchoMenuManager>();
        }

        void OnEnable()
        {
            StartCoroutine(ReloadScenarioListRoutine());
        }

        public void SetSelectedScenario(MyEchoScenarioListEntry entry)
        {
            _selectedScenario = entry;
        }

        /// <summary>
        /// Asks for confirmation, then deletes the scenario with the assistant of its character.
        /// </summary>
        public void DeleteScenario(MyEchoScenarioListEntry entry)
        {
            Popup popup = _menuManager.defaultPopup;
            popup.OpenWithLocalizedText(_popupDeleteTitle, _popupDeleteText, true);
            // The handler captures entry, so confirming runs the deletion for the scenario that
            // was asked about, shown in a deleting popup that calls OnScenarioDeleted at the end.
            popup.onButtonConfirm += () =>
            {
                IEnumerator deleteRoutine = ScenarioDeletionRoutine(entry.EntryData);
                popup.OpenForRoutineLocalized(_popupDeleteTitle, _popupDeletingText, deleteRoutine, OnScenarioDeleted);
            };
        }

        private IEnumerator ScenarioDeletionRoutine(AICharacterScenarioEntry entry)
        {
            UserInOrganization user = MyEcho.authentication.currentUser;
            List<AICharacterData> characters = entry.data.scenarioContent.aiCharacters;
            // Assistants are deleted only when the scenario lists characters; with a null or empty
            // list it goes straight to deleting the scenario.
            if (characters != null && characters.Count > 0)
            {
                yield return MyEcho.ai.DeleteAssistantsOfAICharacters(characters);
            }

            yield return MyEcho.scenarios.DeleteScenarioRoutine(user, entry.data.scenarioIdentifier);
        }

        private void OnScenarioDeleted(Popup popup)
        {
            popup.Close();
            // Drops the selection before reloading, so no entry from the old list stays selected.
            _selectedScenario = null;
            StartCoroutine(ReloadScenarioListRoutine());
        }

        /// <summary>
        /// Downloads the user's scenarios, showing the loading tiles meanwhile, and lists them.
        /// </summary>
        private IEnumerator ReloadScenarioListRoutine()
        {
            _scenarioTileList.SetLoadingStyle();

            UserInOrganization user = MyEcho.authentication.currentUser;
            yield return MyEcho.scenarios.DownloadScenariosRoutine(user, ScenarioDownloadOptions.Default);

            // Entries are rebuilt only after the download finishes, so the tile list fills from
            // the freshly loaded scenarios.
            LoadScenarioEntries();
            _scenarioTileList.FillScenarioList();
        }

        private void LoadScenarioEntries()
        {
            // Clearing first keeps entries from earlier reloads from piling up.
            scenarioList.Clear();

            ModelData[] loadedModels = MyEcho.models.GetLoadedModels();
            AvatarPreviewModel[] previewModels = MyEcho.ai.CharacterPreviewSettings.Value.PreviewModels;

            foreach (ScenarioData scenario in MyEcho.scenarios.GetLoadedScenarios())
            {
                // Scenarios that are not conversational get no entry.
                if (!scenario.IsConversational())
                {
                    continue;
                }

                // The environment is matched by model identifier; if several share it, the first
                // one wins.
                ModelData model = System.Array.Find(loadedModels, m => m.modelIdentifier == scenario.modelIdentifier);
                // Only the first AI character's type decides which avatar icon the entry shows.
                AICharacterType characterType = scenario.scenarioContent.aiCharacters[0].characterContent.type;
                // When no preview model has this type, the entry falls back to the default
                // character icon below.
                AvatarPreviewModel previewModel = System.Array.Find(previewModels, p => p.type == characterType);
                // ParseExact throws a FormatException unless lastUpdated has exactly this
                // day-month-year hour:minute form; the parsed value has an unspecified kind, so
                // ToLocalTime treats it as UTC when converting for display.
                System.DateTime date = System.DateTime.ParseExact(scenario.lastUpdated, "dd-MM-yyyy HH:mm", null);

                scenarioList.Add(new AICharacterScenarioEntry
                {
                    data = scenario,
                    modelName = model.modelContent.title,
                    thumbnail = MyEcho.images.GetTexture(model.modelContent.imageFileName),
                    avatarIcon = previewModel != null ? previewModel.icon : _defaultCharacterIcon,
                    date = date.ToLocalTime().ToString("dd-MM-yyyy HH:mm")
                });
            }
        }
    }
}
