/*
 * Drives the create menu's scenario browser. It builds three entry lists from the scenarios,
 * templates and models loaded through EchoCreate: published, unpublished and templates. It shows
 * the picked entry in an info panel and runs the rename, description, edit, publish, unpublish,
 * duplicate, template and delete actions on it. Most actions follow one path: a confirmation
 * popup, then a confirm handler that records the affected identifier in ScenarioBeingUpdated and
 * hands an upload or delete coroutine to the popup, then a completion callback that closes the
 * popup, rebuilds the lists and reselects the entry by that identifier. Every action works on the
 * info panel's DisplayedEntry, and every popup and page switch goes through the CreateMenuManager
 * cached in Start.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Echo.AI;
using Echo.Generated;
using Echo.Scenario;
using Echo.Shared;
using Echo.Shared.Settings;
using Echo.UI;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.ResourceManagement.AsyncOperations;
using Object = UnityEngine.Object;

namespace Echo.Create.UI
{
    public class ScenarioBrowserManager : MonoBehaviour, IScenarioListEntryManager
    {
        [Header("Scenario List Objects")]
        [SerializeField] private CreateScenarioList _scenarioList;

        [Header("Scenario Selection Objects")]
        [SerializeField] private GameObject _noScenarioObject;
        /// <summary>
        /// Panel for the picked scenario; its DisplayedEntry is the scenario every rename, publish,
        /// duplicate, template and delete action reads, and its edit events are wired to this class
        /// while it is enabled.
        /// </summary>
        public CreateScenarioInfo scenarioInfo;

        [Header("Placeholders")]
        [SerializeField] private Sprite _defaultCharacterIcon;

        [Header("Localization Strings")]
        [SerializeField] private LocalizedStringGroup _localizedStrings;

        [Header("Sorting")]
        [SerializeField] private TMP_Dropdown _listTypeDropdown;

        [Header("Scenario Editors/Wizards")]
        [SerializeField] private ConversationalScenarioWizard _conversationScenarioWizard;
        [SerializeField] private GameObject _simulationScenarioWizard;
        [SerializeField] private GameObject _simulationScenarioEditor;

        [Header("Refresh Settings")]
        [SerializeField] private ButtonFeedback _refreshButtonFeedback;

        /// <summary>
        /// Entry currently highlighted in the list, or None; kept so its selected look can be
        /// switched off before the lists are rebuilt.
        /// </summary>
        private Optional<ScenarioBrowserEntryBase> _selectedScenarioEntry;

        private CreateMenuManager _createMenuManager;

        private AvatarPreviewSettings _previewSettings;

        /// <summary>
        /// Title waiting to be applied; held here because StartScenarioRename may run later from a
        /// popup confirm button rather than directly from RenameScenario.
        /// </summary>
        private string _scenarioTitleToRename;

        /// <summary>
        /// Published scenarios; this list and the two below are cleared and refilled together by
        /// ReloadScenarioEntries, so their contents are replaced, never appended to.
        /// </summary>
        public readonly List<ScenarioEntry> liveScenarioEntryList = new List<ScenarioEntry>();
        public readonly List<ScenarioEntry> conceptScenarioEntryList = new List<ScenarioEntry>();
        public readonly List<ScenarioEntry> templateScenarioEntryList = new List<ScenarioEntry>();

        /// <summary>
        /// Identifier of the scenario last changed by an action; after the lists are rebuilt it is
        /// used to find and reselect that scenario's entry.
        /// </summary>
        public string ScenarioBeingUpdated { get; set; }

        #region Core

        private void OnEnable()
        {
            // Subscribing here and unsubscribing in OnDisable keeps the panel's edit events from
            // reaching a disabled browser.
            scenarioInfo.ScenarioTitleEdited += RenameScenario;
            scenarioInfo.ScenarioDescriptionEdited += EditScenarioDescription;
            _scenarioList.FillScenarioListAndGrid();
        }

        private void OnDisable()
        {
            scenarioInfo.ScenarioTitleEdited -= RenameScenario;
            scenarioInfo.ScenarioDescriptionEdited -= EditScenarioDescription;
            // Clearing the marker keeps a later InitializeScenarioEntries from reselecting a
            // scenario that was changed during an earlier visit.
            ScenarioBeingUpdated = null;
        }

        private void Awake()
        {
            AISystem aiSystem = EchoCreate.ai;
            // Preview settings are read once here; GetCharacterIconForScenario matches character
            // types against their PreviewModels.
            _previewSettings = aiSystem.CharacterPreviewSettings.Value;
        }

        private void Start()
        {
            // Every popup and page switch in this class goes through this parent manager, so the
            // actions rely on Start having already run.
            _createMenuManager = GetComponentInParent<CreateMenuManager>();
        }

        #endregion

        #region Scenario Selection

        public void SelectScenario(ScenarioBrowserEntryBase scenarioEntry)
        {
            // Records the entry so ResetSelectedScenarioEntry can later unhighlight it; the
            // no-selection placeholder and the info panel are shown one at a time.
            _selectedScenarioEntry = scenarioEntry;

            _noScenarioObject.SetActive(false);
            scenarioInfo.gameObject.SetActive(true);

            scenarioInfo.SetInfo(scenarioEntry.scenarioEntryData);
        }

        /// <summary>
        /// Changes only what is shown; the stored selection is left as it is.
        /// </summary>
        public void ResetSelectedScenarioDisplay()
        {
            _noScenarioObject.SetActive(true);
            scenarioInfo.gameObject.SetActive(false);
        }

        public void ResetSelectedScenarioEntry()
        {
            // Does nothing when no entry is selected, so it can be called repeatedly.
            if (_selectedScenarioEntry.HasValue == false) return;

            _selectedScenarioEntry.Value.SetSelectedState(false);
            _selectedScenarioEntry = Optional<ScenarioBrowserEntryBase>.None();
        }

        #endregion

        #region Initialization

        /// <summary>
        /// Drops the highlight first because the entries are about to be rebuilt and the old entry
        /// object would be stale.
        /// </summary>
        public void ReloadScenarioList()
        {
            if (_selectedScenarioEntry.HasValue)
            {
                ResetSelectedScenarioEntry();
            }

            // The download runs as a coroutine; when both downloads finish the callback rebuilds
            // the entries from the fresh data and switches the refresh feedback off again.
            StartCoroutine(RefreshScenariosAndCreationDataRoutine(() =>
            {
                InitializeScenarioEntries();
                _refreshButtonFeedback.Enable(false);
            }));

            // The list is redrawn from the data already loaded and the refresh feedback is
            // switched on while the download is still running.
            _scenarioList.FillScenarioListAndGrid();
            _refreshButtonFeedback.Enable(true);
        }

        public void InitializeScenarioList()
        {
            InitializeScenarioEntries();
        }


        /// <summary>
        /// Rebuilds the three lists, redraws the list for the filter type currently chosen, and
        /// then reselects the scenario named by ScenarioBeingUpdated when one is set.
        /// </summary>
        private void InitializeScenarioEntries()
        {
            LoadScenarioEntries();

            _scenarioList.FillScenarioListByCurrentType();

            if (ScenarioBeingUpdated != null)
            {
                _scenarioList.SelectListEntryUsingIdentifier(ScenarioBeingUpdated);
            }
        }

        private void LoadScenarioEntries()
        {
            ScenarioData[] loadedScenarioData = EchoCreate.scenarios.GetLoadedScenarios();
            ScenarioData[] loadedTemplates = EchoCreate.scenarios.GetLoadedScenarioTemplates();
            ReloadScenarioEntries(loadedScenarioData, loadedTemplates);
        }

        #endregion

        #region Entry Management

        /// <summary>
        /// Turns loaded scenario data into list entries: published scenarios go to the live list
        /// and unpublished ones go to the concept list, then templates go to the template list.
        /// Empty arrays leave the matching list empty.
        /// </summary>
        private void ReloadScenarioEntries(ScenarioData[] loadedScenarioData, ScenarioData[] loadedTemplates)
        {
            liveScenarioEntryList.Clear();
            conceptScenarioEntryList.Clear();
            templateScenarioEntryList.Clear();

            // Fetched once and captured by GetModelInfoForScenario below, so each entry is matched
            // against the same model array.
            ModelData[] loadedModels = EchoCreate.models.GetLoadedModels();
            if (loadedScenarioData.Length > 0)
            {
                AddEntries(liveScenarioEntryList, loadedScenarioData.Where(s => s.published).ToArray());
                AddEntries(conceptScenarioEntryList, loadedScenarioData.Where(s => s.published == false).ToArray());
            }

            // Local helper that builds one entry per scenario. Conversational scenarios get an
            // AICharacterScenarioEntry with a character icon, and all others get a plain
            // ScenarioEntry. Both carry the model title, the model thumbnail and the local update
            // time.
            void AddEntries(List<ScenarioEntry> entries, ScenarioData[] scenarioData)
            {
                for (var i = 0; i < scenarioData.Length; i++)
                {
                    ScenarioData info = scenarioData[i];
                    ModelData modelData = GetModelInfoForScenario(info);

                    Texture2D thumbnail = EchoCreate.images.GetTexture(modelData.modelContent.imageFileName);
                    string dateString = info.lastUpdated;
                    //new format: 02-04-2023 14:06
                    var date = System.DateTime.ParseExact(dateString, "dd-MM-yyyy HH:mm", null);
                    // ParseExact gives a DateTime of unspecified kind, which ToLocalTime treats as
                    // UTC. For example, a stored time of 14:06 is shown as 16:06 on a machine at
                    // UTC+2.
                    string localTime = date.ToLocalTime().ToString("dd-MM-yyyy HH:mm");

                    if (info.IsConversational())
                    {
                        Sprite characterIcon = GetCharacterIconForScenario(info);
                        entries.Add(new AICharacterScenarioEntry
                        {
                            data = info,
                            modelName = modelData.modelContent.title,
                            thumbnail = thumbnail,
                            avatarIcon = characterIcon,
                            date = localTime
                        });
                    }
                    else
                    {
                        entries.Add(new ScenarioEntry
                        {
                            data = info,
                            modelName = modelData.modelContent.title,
                            thumbnail = thumbnail,
                            date = localTime
                        });
                    }
                }
            }

            // Linear search by model identifier; returns the type's default value when no loaded
            // model matches.
            ModelData GetModelInfoForScenario(ScenarioData info)
            {
                for (var i = 0; i < loadedModels.Length; i++)
                {
                    if (info.modelIdentifier == loadedModels[i].modelIdentifier)
                    {
                        return loadedModels[i];
                    }
                }

                return default;
            }

            // Only the first AI character decides the icon. The first preview model with the same
            // character type wins, and _defaultCharacterIcon is used when none matches.
            Sprite GetCharacterIconForScenario(ScenarioData info)
            {
                AvatarPreviewModel[] previewModels = _previewSettings.PreviewModels;
                AICharacterType characterType = info.scenarioContent.aiCharacters[0].characterContent.type;
                for (var i = 0; i < previewModels.Length; i++)
                {
                    if (previewModels[i].type == characterType)
                    {
                        return previewModels[i].icon;
                    }
                }

                return _defaultCharacterIcon;
            }

            // Templates are added after the local helpers are declared; C# allows the helpers to
            // be called from anywhere in the method.
            if (loadedTemplates.Length > 0)
            {
                AddEntries(templateScenarioEntryList, loadedTemplates);
            }
        }

        #endregion

        #region Scenario Management

        /// <summary>
        /// Handles the info panel's title edit. An unchanged title is ignored. If another scenario
        /// or a template already has the new title, a warning popup asks first: confirming renames
        /// anyway and cancelling restores the old title. Otherwise the rename starts at once.
        /// </summary>
        private void RenameScenario(string newScenarioTitle)
        {
            ScenarioData scenarioData = scenarioInfo.DisplayedEntry.data;
            string oldTitle = scenarioData.scenarioContent.meta.title;
            if (oldTitle == newScenarioTitle)
            {
                return;
            }

            // Stored before any popup opens, because the confirm handler reads the pending title
            // from this field.
            _scenarioTitleToRename = newScenarioTitle;

            //check if title is already used
            Popup defaultPopup = _createMenuManager.defaultPopup;
            //is it already a concept scenario?
            if (string.IsNullOrEmpty(EchoCreate.scenarios.GetScenarioByTitle(newScenarioTitle).scenarioIdentifier) == false)
            {
                // A non-empty identifier from the title lookup means an existing scenario already
                // uses this title.
                if (defaultPopup != null)
                {
                    defaultPopup.OpenWithLocalizedText(
                        _localizedStrings[GroupedLocalizedString.ECHO_POPUP_WARNING_TITLE],
                        _localizedStrings[GroupedLocalizedString.CREATE_OVERVIEW_POPUP_DUPLICATE_TEXT]);
                    defaultPopup.onButtonConfirm += StartScenarioRename;
                    defaultPopup.onButtonCancel += OnRenameToExistingCanceled;
                    return;
                }
            }
            else if (string.IsNullOrEmpty(EchoCreate.scenarios.GetTemplateByTitle(newScenarioTitle).scenarioIdentifier) == false)
            {
                if (defaultPopup != null)
                {
                    defaultPopup.OpenWithLocalizedText(
                        _localizedStrings[GroupedLocalizedString.ECHO_POPUP_WARNING_TITLE],
                        _localizedStrings[GroupedLocalizedString.CREATE_OVERVIEW_POPUP_WARNING_DUPLICATETEMPLATE_TEXT]);
                    defaultPopup.onButtonConfirm += StartScenarioRename;
                    defaultPopup.onButtonCancel += OnRenameToExistingCanceled;
                    return;
                }
            }
            else
            {
                StartScenarioRename();
            }
        }

        /// <summary>
        /// Writes the pending title into the meta block, uploads the scenario through a progress
        /// popup, and ends in OnScenarioConceptsEdited, which rebuilds the lists and reselects this
        /// scenario.
        /// </summary>
        private void StartScenarioRename()
        {
            ScenarioData scenarioData = scenarioInfo.DisplayedEntry.data;

            ScenarioMetaData metaData = scenarioData.scenarioContent.meta;
            metaData.title = _scenarioTitleToRename;
            // The meta block is copied out, changed and assigned back as a whole.
            scenarioData.scenarioContent.meta = metaData;

            SetScenarioBeingUpdated(scenarioData.scenarioIdentifier);

            UserInOrganization user = EchoCreate.authentication.currentUser;
            IEnumerator uploadRoutine = EchoCreate.scenarios.UploadScenarioRoutine(user, scenarioData);

            Popup popup = _createMenuManager.defaultPopup;

            if (popup != null)
            {
                popup.OpenForRoutineLocalized(
                    _localizedStrings[GroupedLocalizedString.CREATE_OVERVIEW_POPUP_RENAME_TITLE],
                    _localizedStrings[GroupedLocalizedString.CREATE_OVERVIEW_POPUP_RENAME_TEXT],
                    uploadRoutine,
                    OnScenarioConceptsEdited);
            }

            // The upload routine was built from scenarioData above, so clearing the pending title
            // here does not change what is uploaded.
            _scenarioTitleToRename = null;
        }

        private void OnRenameToExistingCanceled()
        {
            // Drops the pending title and puts the panel's title field back to the saved title.
            _scenarioTitleToRename = null;
            scenarioInfo.RestoreTitle();
        }

        /// <summary>
        /// Same flow as StartScenarioRename but for the description and with no duplicate check; an
        /// unchanged description is ignored without uploading.
        /// </summary>
        private void EditScenarioDescription(string newScenarioDescription)
        {
            ScenarioData scenarioData = scenarioInfo.DisplayedEntry.data;
            ScenarioMetaData metaData = scenarioData.scenarioContent.meta;
            if (metaData.description == newScenarioDescription)
            {
                return;
            }

            metaData.description = newScenarioDescription;
            scenarioData.scenarioContent.meta = metaData;

            SetScenarioBeingUpdated(scenarioData.scenarioIdentifier);

            UserInOrganization user = EchoCreate.authentication.currentUser;
            IEnumerator uploadRoutine = EchoCreate.scenarios.UploadScenarioRoutine(user, scenarioData);

            Popup popup = _createMenuManager.defaultPopup;

            if (popup != null)
            {
                popup.OpenForRoutineLocalized(
                    _localizedStrings[GroupedLocalizedString.CREATE_OVERVIEW_DESCRIPTION_TITLE],
                    _localizedStrings[GroupedLocalizedString.CREATE_OVERVIEW_DESCRIPTION_TEXT],
                    uploadRoutine,
                    OnScenarioConceptsEdited);
            }
        }

        /// <summary>
        /// Puts the wizard into create mode before its page opens; the page is found by this
        /// literal name.
        /// </summary>
        public void OpenConversationScenarioWizard()
        {
            Debug.Log("Opening conversation scenario wizard");
            _conversationScenarioWizard.SetupCreateMode();
            _createMenuManager.OpenPageByName("[ScenarioWizardConversation]");
        }

        public void OpenSimulationScenarioWizard()
        {
            Debug.Log("Opening simulation scenario wizard");
            // The simulation wizard page is opened by the name of its GameObject.
            _createMenuManager.OpenPageByName(_simulationScenarioWizard.name);
        }


        /// <summary>
        /// Asks for confirmation before editing; without a popup the edit goes ahead directly.
        /// </summary>
        public void EditScenario()
        {
            Popup defaultPopup = _createMenuManager.defaultPopup;
            if (defaultPopup != null)
            {
                defaultPopup.OpenWithLocalizedText(
                    _localizedStrings[GroupedLocalizedString.CREATE_OVERVIEW_POPUP_EDIT_TITLE],
                    _localizedStrings[GroupedLocalizedString.CREATE_OVERVIEW_POPUP_EDIT_TEXT]);
                defaultPopup.onButtonConfirm += ConfirmEditScenario;
            }
            else
            {
                Debug.Log("Popup not found");
                ConfirmEditScenario();
            }
        }

        /// <summary>
        /// Opens the matching editor for the displayed scenario after checking its content. Invalid
        /// content shows a warning with the error code and stops there.
        /// </summary>
        private void ConfirmEditScenario()
        {
            ScenarioEntry scenario = scenarioInfo.DisplayedEntry;
            if (scenario == null)
            {
                Debug.LogError("No scenario selected when confirming edit scenario");
                return;
            }

            ScenarioData data = scenario.data;
            if (data.CheckContentValidity(out int errorCode) == false)
            {
                Popup popup = _createMenuManager.defaultPopup;
                string text = $"Corrupt scenario data detected. Please contact Echo support with error code: {errorCode}";
                popup.OpenWithLocalizedText(_localizedStrings[GroupedLocalizedString.ECHO_POPUP_WARNING_TITLE], text, false);
                return;
            }

            // The scenario service is told which scenario is selected before the editor page
            // opens.
            EchoCreate.scenarios.SetSelectedScenario(scenario.data);

            if (data.IsConversational())
            {
                Debug.Log("Editing conversational scenario");
                // The cast holds because AddEntries creates an AICharacterScenarioEntry for every
                // conversational scenario.
                _conversationScenarioWizard.SetupEditMode((AICharacterScenarioEntry)scenario);
                _createMenuManager.OpenPageByName("[ScenarioWizardConversation]");
            }
            else
            {
                Debug.Log("Editing simulation scenario");
                _createMenuManager.OpenPageByName(_simulationScenarioEditor.name);
            }
        }

        public void ActivateScenario()
        {
            Popup defaultPopup = _createMenuManager.defaultPopup;
            if (defaultPopup != null)
            {
                defaultPopup.OpenWithLocalizedText(
                    _localizedStrings[GroupedLocalizedString.CREATE_OVERVIEW_POPUP_ACTIVATE_TITLE],
                    _localizedStrings[GroupedLocalizedString.CREATE_OVERVIEW_POPUP_ACTIVATE_TEXT]);
                defaultPopup.onButtonConfirm += ConfirmActivateScenario;
            }
            else
            {
                Debug.Log("Popup not found");
                ConfirmActivateScenario();
            }
        }

        /// <summary>
        /// A scenario with no interactive elements needs a second confirmation before it is
        /// published. Any other scenario is published at once.
        /// </summary>
        private void ConfirmActivateScenario()
        {
            ScenarioData scenarioData = scenarioInfo.DisplayedEntry.data;
            Popup defaultPopup = _createMenuManager.defaultPopup;
            
            if (scenarioData.IsWithoutInteractiveElements())
            {
                if (defaultPopup != null)
                {
                    defaultPopup.OpenWithLocalizedText(
                        _localizedStrings[GroupedLocalizedString.ECHO_POPUP_WARNING_TITLE],
                        _localizedStrings[GroupedLocalizedString.CREATE_OVERVIEW_POPUP_WARNING_EMPTY_TEXT]);
                    defaultPopup.onButtonConfirm += PublishScenario;
                }
            }
            else
            {
                PublishScenario();
            }
        }


        /// <summary>
        /// Publishes the displayed scenario by identifier through a progress popup; the routine is
        /// given ScenarioBeingUpdated, which was set on the line before.
        /// </summary>
        private void PublishScenario()
        {
            ScenarioData scenarioData = scenarioInfo.DisplayedEntry.data;

            SetScenarioBeingUpdated(scenarioData.scenarioIdentifier);

            UserInOrganization user = EchoCreate.authentication.currentUser;
            IEnumerator publishRoutine = EchoCreate.scenarios.PublishRoutine(user, ScenarioBeingUpdated);

            Popup popup = _createMenuManager.defaultPopup;

            if (popup != null)
            {
                popup.OpenForRoutineLocalized(
                    _localizedStrings[GroupedLocalizedString.CREATE_OVERVIEW_POPUP_ACTIVATE_TITLE],
                    _localizedStrings[GroupedLocalizedString.CREATE_OVERVIEW_POPUP_ACTIVATING_TEXT],
                    publishRoutine, OnScenarioPublished);
            }
        }

        /// <summary>
        /// Rebuilds the lists from the data currently loaded. If the published scenario is now in
        /// the live list, the live filter is shown and its entry is selected.
        /// </summary>
        private void OnScenarioPublished(Popup popup)
        {
            popup.Close();

            if (_selectedScenarioEntry.HasValue)
            {
                ResetSelectedScenarioEntry();
            }

            ScenarioData[] loadedScenarioData = EchoCreate.scenarios.GetLoadedScenarios();
            ScenarioData[] loadedTemplates = EchoCreate.scenarios.GetLoadedScenarioTemplates();
            ReloadScenarioEntries(loadedScenarioData, loadedTemplates);

            //select "Live" list, find entry that was published, and select it
            if (liveScenarioEntryList.FirstOrDefault(e => e.data.scenarioIdentifier == ScenarioBeingUpdated) != null)
            {
                //select entry
                _scenarioList.SetScenarioListTypeFilter(ScenarioListFilterType.LIVE);
                _scenarioList.SelectListEntryUsingIdentifier(ScenarioBeingUpdated);
            }
        }

        /// <summary>
        /// Asks for confirmation before deactivating; without a popup deactivation goes ahead
        /// directly.
        /// </summary>
        public void DeactivateScenario()
        {
            Popup defaultPopup = _createMenuManager.defaultPopup;
            if (defaultPopup != null)
            {
                defaultPopup.OpenWithLocalizedText(
                    _localizedStrings[GroupedLocalizedString.CREATE_OVERVIEW_POPUP_DEACTIVATE_TITLE],
                    _localizedStrings[GroupedLocalizedString.CREATE_OVERVIEW_POPUP_DEACTIVATE_TEXT]);
                defaultPopup.onButtonConfirm += OnDeactivateScenario;
            }
            else
            {
                Debug.Log("Popup not found");
                OnDeactivateScenario();
            }
        }


        /// <summary>
        /// Takes one of two paths depending on the published flag. An unpublished entry is uploaded
        /// as a scenario and then its template is deleted under the same identifier. A published
        /// one is unpublished. Both paths end in OnScenariosDownloadedAfterDeActivation.
        /// </summary>
        private void OnDeactivateScenario()
        {
            ScenarioData scenario = scenarioInfo.DisplayedEntry.data;
            Popup defaultPopup = _createMenuManager.defaultPopup;

            if (scenario.published == false)
            {
                ScenarioData conceptData = scenario;

                SetScenarioBeingUpdated(conceptData.scenarioIdentifier);

                IEnumerator deTemplateRoutine = ScenarioDeTemplatingRoutine(scenario.scenarioIdentifier, conceptData);
                defaultPopup.OpenForRoutineLocalized(
                    _localizedStrings[GroupedLocalizedString.CREATE_OVERVIEW_POPUP_DEACTIVATE_TITLE],
                    _localizedStrings[GroupedLocalizedString.CREATE_OVERVIEW_POPUP_DEACTIVATINGSCENARIO_TEXT],
                    deTemplateRoutine, OnScenariosDownloadedAfterDeActivation);
            }
            else
            {
                SetScenarioBeingUpdated(scenario.scenarioIdentifier);

                UserInOrganization user = EchoCreate.authentication.currentUser;
                IEnumerator unPublishRoutine = EchoCreate.scenarios.UnPublishRoutine(user, ScenarioBeingUpdated);
                defaultPopup.OpenForRoutineLocalized(
                    _localizedStrings[GroupedLocalizedString.CREATE_OVERVIEW_POPUP_DEACTIVATE_TITLE],
                    _localizedStrings[GroupedLocalizedString.CREATE_OVERVIEW_POPUP_DEACTIVATINGTEMPLATE_TEXT],
                    unPublishRoutine, OnScenariosDownloadedAfterDeActivation);
            }
        }

        /// <summary>
        /// The upload finishes before the template delete starts, so the delete only begins once
        /// the data has been uploaded as a scenario.
        /// </summary>
        private IEnumerator ScenarioDeTemplatingRoutine(string templateIdentifier, ScenarioData conceptData)
        {
            UserInOrganization user = EchoCreate.authentication.currentUser;
            yield return EchoCreate.scenarios.UploadScenarioRoutine(user, conceptData);
            yield return EchoCreate.scenarios.DeleteTemplateRoutine(user, templateIdentifier);
        }

        /// <summary>
        /// After the lists are rebuilt, the concept filter is shown and the affected scenario is
        /// reselected if it is now among the unpublished entries.
        /// </summary>
        private void OnScenariosDownloadedAfterDeActivation(Popup popup)
        {
            popup.Close();

            if (_selectedScenarioEntry.HasValue)
            {
                ResetSelectedScenarioEntry();
            }

            ScenarioData[] loadedScenarioData = EchoCreate.scenarios.GetLoadedScenarios();
            ScenarioData[] loadedTemplates = EchoCreate.scenarios.GetLoadedScenarioTemplates();
            ReloadScenarioEntries(loadedScenarioData, loadedTemplates);

            // check if scenario IS present in entry list
            if (conceptScenarioEntryList.FirstOrDefault(e => e.data.scenarioIdentifier == ScenarioBeingUpdated) != null)
            {
                //select entry
                _scenarioList.SetScenarioListTypeFilter(ScenarioListFilterType.CONCEPT);
                _scenarioList.SelectListEntryUsingIdentifier(ScenarioBeingUpdated);
            }
        }


        /// <summary>
        /// Asks for confirmation before duplicating; without a popup the copy starts directly.
        /// </summary>
        public void DuplicateScenario()
        {
            Popup defaultPopup = _createMenuManager.defaultPopup;
            if (defaultPopup != null)
            {
                defaultPopup.OpenWithLocalizedText(
                    _localizedStrings[GroupedLocalizedString.CREATE_OVERVIEW_POPUP_DUPLICATE_TITLE],
                    _localizedStrings[GroupedLocalizedString.CREATE_OVERVIEW_POPUP_DUPLICATE_TEXT]);
                defaultPopup.onButtonConfirm += ConfirmDuplicateScenario;
            }
            else
            {
                Debug.Log("Popup not found");
                ConfirmDuplicateScenario();
            }
        }

        /// <summary>
        /// Builds the copy's data with a fresh identifier and a title made of the original title
        /// plus a localized suffix. It then uploads the copy and its creation data through a
        /// progress popup and ends by selecting the new entry.
        /// </summary>
        private void ConfirmDuplicateScenario()
        {
            ScenarioData scenarioData = scenarioInfo.DisplayedEntry.data;

            ScenarioData duplicateScenarioData = scenarioData;
            // The "N" format gives 32 hex digits without hyphens, so the copy never shares an
            // identifier with the original.
            duplicateScenarioData.scenarioIdentifier = System.Guid.NewGuid().ToString("N");

            AsyncOperationHandle<string> copyStringOperation =
                _localizedStrings[GroupedLocalizedString.CREATE_OVERVIEW_FORMAT_COPY].GetLocalizedStringAsync();

            // The popup only opens once the localized suffix has loaded. If the suffix were " -
            // Copy", a scenario titled "Drill" would be copied as "Drill - Copy".
            copyStringOperation.Completed += operation =>
            {
                string format = "{0}" + operation.Result;
                duplicateScenarioData.scenarioContent.meta.title = string.Format(format, scenarioData.scenarioContent.meta.title);

                SetScenarioBeingUpdated(duplicateScenarioData.scenarioIdentifier);

                IEnumerator leRoutine = DuplicateScenarioRoutine(scenarioData.scenarioIdentifier, duplicateScenarioData);

                Popup popup = _createMenuManager.defaultPopup;

                if (popup != null)
                {
                    popup.OpenForRoutineLocalized(_localizedStrings[GroupedLocalizedString.CREATE_OVERVIEW_POPUP_DUPLICATE_TITLE],
                        _localizedStrings[GroupedLocalizedString.CREATE_OVERVIEW_POPUP_DUPLICATING_TEXT],
                        leRoutine, OnScenarioDuplicated);
                }
            };
        }

        /// <summary>
        /// Uploads the copy first, then copies the original's creation data under the new
        /// identifier. When the original has no valid creation data it stops after the scenario
        /// upload.
        /// </summary>
        private IEnumerator DuplicateScenarioRoutine(string originalScenarioIdentifier, ScenarioData duplicateScenarioData)
        {
            UserInOrganization user = EchoCreate.authentication.currentUser;
            yield return EchoCreate.scenarios.UploadScenarioRoutine(user, duplicateScenarioData);

            ScenarioCreationData creationData = EchoCreate.scenarios.GetCreationDataByIdentifier(originalScenarioIdentifier);
            if (creationData.IsValid() == false) yield break;

            ScenarioCreationData newCreationData = creationData;
            newCreationData.scenarioIdentifier = duplicateScenarioData.scenarioIdentifier;

            yield return EchoCreate.scenarios.UploadCreationDataRoutine(user, newCreationData);
        }

        /// <summary>
        /// A duplicate is a new unpublished scenario, so the same refresh as a concept edit selects
        /// it in the concept list.
        /// </summary>
        private void OnScenarioDuplicated(Popup popup)
        {
            //refresh list and select newly duplicated scenario
            OnScenariosDownloadedAfterConceptsEdit(popup);
        }

        /// <summary>
        /// Downloads the scenarios first and the creation data second, then invokes the callback if
        /// one was given.
        /// </summary>
        private IEnumerator RefreshScenariosAndCreationDataRoutine(System.Action callback)
        {
            UserInOrganization user = EchoCreate.authentication.currentUser;
            yield return EchoCreate.scenarios.DownloadScenariosRoutine(user, ScenarioDownloadOptions.Default);
            yield return EchoCreate.scenarios.DownloadCreationDataRoutine(user);

            callback?.Invoke();
        }

        /// <summary>
        /// Asks for confirmation before deleting; without a popup deletion goes ahead directly.
        /// </summary>
        public void DeleteScenario()
        {
            Popup defaultPopup = _createMenuManager.defaultPopup;
            if (defaultPopup != null)
            {
                defaultPopup.OpenWithLocalizedText(
                    _localizedStrings[GroupedLocalizedString.CREATE_OVERVIEW_POPUP_DELETE_TITLE],
                    _localizedStrings[GroupedLocalizedString.CREATE_OVERVIEW_POPUP_DELETE_TEXT]);
                defaultPopup.onButtonConfirm += ConfirmDeleteScenario;
            }
            else
            {
                Debug.Log("Popup not found");
                ConfirmDeleteScenario();
            }
        }

        private void ConfirmDeleteScenario()
        {
            // Overwrites the marker so the deleted scenario's identifier is not used to reselect
            // an entry after the refresh.
            SetScenarioBeingUpdated(string.Empty);
            IEnumerator deleteRoutine = ScenarioDeletionRoutine();
            Popup popup = _createMenuManager.defaultPopup;

            if (popup != null)
            {
                popup.OpenForRoutineLocalized(
                    _localizedStrings[GroupedLocalizedString.CREATE_OVERVIEW_POPUP_DELETE_TITLE],
                    _localizedStrings[GroupedLocalizedString.CREATE_OVERVIEW_POPUP_DELETING_TEXT],
                    deleteRoutine, OnScenarioDeleted);
            }
        }

        /// <summary>
        /// Removes everything linked to the displayed scenario in order. First the assistants of
        /// its AI characters, then each character's illustration files and mail template, then the
        /// scenario itself, and last its creation data if a record for it is loaded.
        /// </summary>
        private IEnumerator ScenarioDeletionRoutine()
        {
            UserInOrganization user = EchoCreate.authentication.currentUser;
            List<AICharacterData> characters = scenarioInfo.DisplayedEntry.data.scenarioContent.aiCharacters;
            if (characters != null && characters.Count > 0)
            {
                // Assistants are removed before their files, and each file request below is sent
                // with the character's assistant identifier.
                yield return EchoCreate.ai.DeleteAssistantsOfAICharacters(characters);

                for (var j = 0; j < characters.Count; j++)
                {
                    AICharacterData character = characters[j];
                    List<AICharacterIllustration> illustrations = character.characterContent.presentation.illustrations;

                    if (illustrations != null && illustrations.Count > 0)
                    {
                        Debug.Log($"Deleting {illustrations.Count} media files linked to character {character.characterContent.name} from Azure Blob Storage.");

                        for (var i = 0; i < illustrations.Count; i++)
                        {
                            AICharacterIllustration illustration = illustrations[i];
                            // Only the last path segment of the URL is sent as the file name to
                            // delete.
                            string filename = Path.GetFileName(illustration.url);
                            string assistantIdentifier = character.assistantIdentifier;

                            UnityWebRequest request = AzureWebRequest.DeleteBlobFile(user, filename, ("assistant_id", assistantIdentifier), ("purpose", "presentation"));
                            yield return request.SendWebRequest();

                            // A failed delete is only logged; the loop goes on with the next file
                            // and the scenario is still deleted.
                            if (request.result != UnityWebRequest.Result.Success)
                            {
                                Debug.LogWarning($"Failed to delete media from url {illustration.url} with error: {request.error}");
                            }

                            // Each request is disposed after its result is read, whether or not it
                            // succeeded.
                            request.Dispose();
                        }
                    }

                    string templateUrl = character.characterContent.mail.templateUrl;
                    if (string.IsNullOrEmpty(templateUrl) == false)
                    {
                        string filename = Path.GetFileName(templateUrl);
                        UnityWebRequest request = AzureWebRequest.DeleteBlobFile(user, filename, ("assistant_id", character.assistantIdentifier), ("purpose", "mail_template"));
                        yield return request.SendWebRequest();

                        if (request.result != UnityWebRequest.Result.Success)
                        {
                            Debug.LogWarning($"Failed to delete mail template from url {templateUrl} with error: {request.error}");
                        }

                        request.Dispose();
                    }
                }
            }

            // The displayed entry is read again after the yields above, so the routine assumes the
            // panel still shows the same scenario.
            string scenarioIdentifier = scenarioInfo.DisplayedEntry.data.scenarioIdentifier;
            yield return EchoCreate.scenarios.DeleteScenarioRoutine(user, scenarioIdentifier);

            ScenarioCreationData[] creationDatas = EchoCreate.scenarios.GetLoadedScenarioCreationData();
            // With no creation data loaded, or none for this scenario, there is nothing more to
            // delete.
            if (creationDatas.Length == 0) yield break;

            ScenarioCreationData creationData = creationDatas.FirstOrDefault(data => data.scenarioIdentifier == scenarioIdentifier);
            if (creationData.scenarioIdentifier == null) yield break;

            yield return EchoCreate.scenarios.DeleteCreationDataRoutine(user, scenarioIdentifier);
        }

        /// <summary>
        /// Rebuilds the lists and switches the list filter to type 0; no entry is reselected
        /// because the scenario is gone.
        /// </summary>
        private void OnScenarioDeleted(Popup popup)
        {
            popup.Close();

            ScenarioData[] loadedScenarioData = EchoCreate.scenarios.GetLoadedScenarios();
            ScenarioData[] loadedTemplates = EchoCreate.scenarios.GetLoadedScenarioTemplates();
            ReloadScenarioEntries(loadedScenarioData, loadedTemplates);

            _scenarioList.FilterScenarioListByType(0);
        }

        /// <summary>
        /// Asks for confirmation before turning the scenario into a template; without a popup the
        /// conversion starts directly.
        /// </summary>
        public void TemplateScenario()
        {
            Popup defaultPopup = _createMenuManager.defaultPopup;
            if (defaultPopup != null)
            {
                defaultPopup.OpenWithLocalizedText(
                    _localizedStrings[GroupedLocalizedString.CREATE_OVERVIEW_POPUP_TEMPLATE_TITLE],
                    _localizedStrings[GroupedLocalizedString.CREATE_OVERVIEW_POPUP_TEMPLATE_TEXT]);
                defaultPopup.onButtonConfirm += ConfirmTemplateScenario;
            }
            else
            {
                Debug.Log("Popup not found");
                ConfirmTemplateScenario();
            }
        }

        /// <summary>
        /// Converts the displayed scenario into a template. Scenarios with neither interactables
        /// nor AI characters are refused with a warning. Otherwise the title gets a localized
        /// suffix, the data is uploaded as a template under the same identifier, and the original
        /// scenario is deleted.
        /// </summary>
        private void ConfirmTemplateScenario()
        {
            ScenarioData data = scenarioInfo.DisplayedEntry.data;

            Popup newPopup = _createMenuManager.defaultPopup;
            // Both counts must be zero for the refusal; a single interactable or character is
            // enough to go on.
            if (data.scenarioContent.interactables.Count == 0 && data.scenarioContent.aiCharacters.Count == 0)
            {
                if (newPopup != null)
                {
                    newPopup.OpenWithLocalizedText(
                        _localizedStrings[GroupedLocalizedString.ECHO_POPUP_WARNING_TITLE],
                        _localizedStrings[GroupedLocalizedString.CREATE_OVERVIEW_POPUP_WARNING_TEMPLATE_TEXT],
                        false);
                }

                return;
            }

            ScenarioData templateData = data;

            AsyncOperationHandle<string> copyStringOperation =
                _localizedStrings[GroupedLocalizedString.CREATE_OVERVIEW_FORMAT_TEMPLATE].GetLocalizedStringAsync();

            copyStringOperation.Completed += operation =>
            {
                string format = "{0}" + operation.Result;
                templateData.scenarioContent.meta.title = string.Format(format, data.scenarioContent.meta.title);

                // The template keeps the original identifier, which is how OnScenarioTemplated
                // finds it in the template list afterwards.
                SetScenarioBeingUpdated(templateData.scenarioIdentifier);

                IEnumerator deTemplateRoutine = ScenarioTemplatingRoutine(data.scenarioIdentifier, templateData);

                if (newPopup != null)
                {
                    newPopup.OpenForRoutineLocalized(
                        _localizedStrings[GroupedLocalizedString.CREATE_OVERVIEW_POPUP_TEMPLATE_TITLE],
                        _localizedStrings[GroupedLocalizedString.CREATE_OVERVIEW_POPUP_TEMPLATING_TEXT],
                        deTemplateRoutine, OnScenarioTemplated);
                }
            };
        }

        /// <summary>
        /// The template upload finishes before the original scenario is deleted.
        /// </summary>
        private IEnumerator ScenarioTemplatingRoutine(string originalIdentifier, ScenarioData templateData)
        {
            UserInOrganization user = EchoCreate.authentication.currentUser;
            yield return EchoCreate.scenarios.UploadTemplateRoutine(user, templateData);
            yield return EchoCreate.scenarios.DeleteScenarioRoutine(user, originalIdentifier);
        }

        /// <summary>
        /// After the lists are rebuilt, the template filter is shown and the new template is
        /// selected if it is present.
        /// </summary>
        private void OnScenarioTemplated(Popup popup)
        {
            popup.Close();

            if (_selectedScenarioEntry.HasValue)
            {
                ResetSelectedScenarioEntry();
            }

            ScenarioData[] loadedScenarioData = EchoCreate.scenarios.GetLoadedScenarios();
            ScenarioData[] loadedTemplates = EchoCreate.scenarios.GetLoadedScenarioTemplates();
            ReloadScenarioEntries(loadedScenarioData, loadedTemplates);

            if (templateScenarioEntryList.FirstOrDefault(e => e.data.scenarioIdentifier == ScenarioBeingUpdated) != null)
            {
                //select entry
                _scenarioList.SetScenarioListTypeFilter(ScenarioListFilterType.TEMPLATES);
                _scenarioList.SelectListEntryUsingIdentifier(ScenarioBeingUpdated);
            }
        }

        private void OnScenarioConceptsEdited(Popup popup)
        {
            OnScenariosDownloadedAfterConceptsEdit(popup);
        }

        /// <summary>
        /// Shared completion for rename, description edit and duplicate. It closes the popup, drops
        /// the highlight, rebuilds the lists, switches to filter type 0 and selects the updated
        /// scenario if it is among the unpublished entries.
        /// </summary>
        private void OnScenariosDownloadedAfterConceptsEdit(Popup popup)
        {
            popup.Close();

            if (_selectedScenarioEntry.HasValue)
            {
                ResetSelectedScenarioEntry();
            }

            ScenarioData[] loadedScenarioData = EchoCreate.scenarios.GetLoadedScenarios();
            ScenarioData[] loadedTemplates = EchoCreate.scenarios.GetLoadedScenarioTemplates();
            ReloadScenarioEntries(loadedScenarioData, loadedTemplates);

            _scenarioList.FilterScenarioListByType(0);

            // check if scenario IS present in entry list
            if (conceptScenarioEntryList.FirstOrDefault(e => e.data.scenarioIdentifier == ScenarioBeingUpdated) != null)
            {
                //select entry
                _scenarioList.SelectListEntryUsingIdentifier(ScenarioBeingUpdated);
            }
        }

        #endregion

        /// <summary>
        /// Single place where actions record the affected identifier before starting their
        /// routines.
        /// </summary>
        private void SetScenarioBeingUpdated(string scenarioIdentifier)
        {
            ScenarioBeingUpdated = scenarioIdentifier;
        }
    }
}
