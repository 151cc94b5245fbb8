/*
 * Drives the scenario editor page: it refreshes and initializes its editors when shown, saves the
 * scenario behind a confirm popup, blocks leaving while there are unsaved changes, and resets all
 * panels. A save builds the scenario from the node editor and, for AI scenarios, creates or
 * modifies assistants. It then uploads the scenario and after that its creation data. A failed
 * part stops the save coroutine and shows an error popup. A finished save refreshes the selected
 * scenario and clears both change flags, which lets the exit check pass again.
 */
using System;
using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.UI;
using Echo.Scenario;
using Echo.Shared.Api;
using static Echo.LocalizationUtility;
using static Echo.Scenario.ScenarioUtility;
using OpenUtility.Data;


namespace Echo.Create.UI
{
    public class ScenarioEditorUIManager : MonoBehaviour
    {
        /// <summary>
        /// Looked up on this same object in Awake; ResetEditor switches all of its toggles off.
        /// </summary>
        public ToggleGroup ToggleGroup { get; private set; }


        [Header("Editor Components")]
        [SerializeField]
        private TMP_Text _scenarioTitleText;
        [SerializeField]
        private CreateNodeEditor _createNodeEditor;
        [SerializeField]
        private ImageSearch _imageSearch;
        [SerializeField]
        private RelationEditor _relationEditor;
        [SerializeField]
        private CreateLibraryUIManager _libraryUIManager;
        [SerializeField]
        private CreateMediaBrowserUIManager _mediaBrowser;
        [SerializeField]
        private CreateDataEntryManager _dataEntryManager;
        public CreateDataEntryManager DataEntries => _dataEntryManager;
        public CreateNodeEditor NodeEditor => _createNodeEditor;
        public CreateMediaBrowserUIManager MediaBrowser => _mediaBrowser;
        public RelationEditor RelationEditor => _relationEditor;




        public CreateMenuManager MenuManager => _createMenuManager;
        /// <summary>
        /// Found among the parents in Awake, so this component must sit below a CreateMenuManager.
        /// </summary>
        private CreateMenuManager _createMenuManager;
        [Header("Localization Strings")]
        [SerializeField]
        private LocalizedString _popupSaveTitle;
        [SerializeField]
        private LocalizedString _popupSaveText;
        [SerializeField]
        private LocalizedString _popupSavingText;
        [SerializeField]
        private LocalizedString _popupRefreshTitle;
        [SerializeField]
        private LocalizedString _popupRefreshText;
        [SerializeField]
        private LocalizedString _popupSaveErrorTitle;
        [SerializeField]
        private LocalizedString _popupSaveErrorText;
        [SerializeField]
        private LocalizedString _unsavedChangesTitle;
        [SerializeField]
        private LocalizedString _unsavedChangesText;
        [SerializeField]
        private LocalizedString _vatalExceptionTitle;
        [SerializeField]
        private LocalizedString _vatalExceptionText;

        /// <summary>
        /// Handle of the running save; OnScenarioSavePartFinished stops it when any part reports
        /// failure.
        /// </summary>
        private Coroutine _scenarioSavingRoutine;
        /// <summary>
        /// Set only after every upload step of a save has run.
        /// </summary>
        private ScenarioData? _scenarioBeingSaved;



        private void Awake()
        {
            ToggleGroup = GetComponent<ToggleGroup>();
            _createMenuManager = GetComponentInParent<CreateMenuManager>();
        }


        private void OnEnable()
        {
            _dataEntryManager.RefreshDataEntries();
            _createNodeEditor.Initialize();
            // The check is cleared again in OnDisable, so it only guards leaving while this page
            // is active.
            _createMenuManager.AddExitConditionCheck(OnPageExitConditionCheck);
        }


        private void OnDisable()
        {
            _createMenuManager.ResetExitConditionCheck();
            _relationEditor.SetHasChanges(false);
        }


        public void SetScenarioTitle()
        {
            ScenarioData scenario = EchoCreate.scenarios.SelectedScenario;
            _scenarioTitleText.text = scenario.scenarioContent.meta.title;
        }


        public void SaveScenario()
        {
            // With no default popup the save starts at once without confirmation; otherwise it
            // waits for the confirm button.
            Popup popup = _createMenuManager.defaultPopup;
            if (popup != null)
            {
                popup.OpenWithLocalizedText(_popupSaveTitle, _popupSaveText, true);
                popup.onButtonConfirm += ConfirmSaveScenario;
            }
            else
            {
                Debug.Log("Popup not found");
                ConfirmSaveScenario();
            }
        }

        private void ConfirmSaveScenario()
        {
            // The scenario is built when the save is confirmed, not when SaveScenario was called.
            ScenarioBuildResult result = _createNodeEditor.builder.Build();

            // Creating the iterator runs none of its body; it starts only once handed to
            // StartCoroutine or to the popup.
            IEnumerator saveRoutine = ScenarioSavingRoutine(result);
            Popup popup = _createMenuManager.defaultPopup;
            if (popup == null)
            {
                _scenarioSavingRoutine = StartCoroutine(SaveWithoutPopupRoutine(saveRoutine));
                return;
            }
            // The popup receives both the save routine and OnScenarioSaved; the returned coroutine
            // becomes the handle that a failure report stops.
            _scenarioSavingRoutine = popup.OpenForRoutineLocalized(_popupSaveTitle, _popupSavingText, saveRoutine, OnScenarioSaved);
        }

        private IEnumerator SaveWithoutPopupRoutine(IEnumerator saveRoutine)
        {
            // Yielding the nested iterator waits for the whole save. OnScenarioSaved then gets a
            // null popup, so it skips closing one.
            yield return saveRoutine;
            OnScenarioSaved(null);
        }


        private IEnumerator ScenarioSavingRoutine(ScenarioBuildResult result)
        {
            ScenarioData scenarioToSave = result.scenarioData;
            // Stamps local time as day-month-year with 24-hour hours and minutes.
            scenarioToSave.lastUpdated = DateTime.Now.ToString("dd-MM-yyyy HH:mm");
            UserInOrganization user = EchoCreate.authentication.currentUser;


            // Assistants are created or modified before the scenario upload, and only when the
            // scenario uses AI characters.
            if (scenarioToSave.UsesAICharacters())
            {
                CreateOrModifyAssistantOptions options = CreateOrModifyAssistantOptions.Empty;

                // Interactable data is attached only if it has already been loaded; otherwise the
                // empty options are sent.
                if (EchoCreate.interactables.HasLoadedInteractables)
                    options = options.WithInteractableData(EchoCreate.interactables.GetLoadedInteractables());

                yield return EchoCreate.ai.CreateOrModifyAssistantsForScenarioRoutine(user.organization, scenarioToSave, options, OnScenarioSavePartFinished);
            }

            // Each part reports through OnScenarioSavePartFinished. The scenario upload comes
            // before the creation-data upload.
            yield return EchoCreate.scenarios.UploadScenarioRoutine(user, scenarioToSave, OnScenarioSavePartFinished);
            yield return EchoCreate.scenarios.UploadCreationDataRoutine(user, result.creationData, OnScenarioSavePartFinished);

            _scenarioBeingSaved = scenarioToSave;
            _scenarioSavingRoutine = null;
        }


        private void OnScenarioSaved(Popup popup)
        {
            // popup is null when the save ran without one.
            if (popup != null) popup.Close();
            EchoCreate.scenarios.RefreshSelectedScenario();

            // Clearing both change flags lets OnPageExitConditionCheck allow leaving the page
            // again.
            _createNodeEditor.builder.SetHasChanges(false);
            _relationEditor.SetHasChanges(false);
        }



        public void OpenBrowserPage(bool selected)
        {
            _libraryUIManager.OpenBrowserPage(selected);

            // Deselecting the browser tab also hides the image search.
            if (!selected)
            {
                _imageSearch.gameObject.SetActive(false);
            }
        }


        public void OpenInteractableInformationPage(bool selected)
        {
            _libraryUIManager.OpenInteractableInformationPage(selected);

            // Deselecting this tab also hides the relation editor; the relation link tab does the
            // same.
            if (!selected)
            {
                _relationEditor.gameObject.SetActive(false);
            }
        }


        public void OpenRelationLinkInformationPage(bool selected)
        {
            _libraryUIManager.OpenRelationLinkInformationPage(selected);

            if (!selected)
            {
                _relationEditor.gameObject.SetActive(false);
            }
        }


        public void OpenCharacterInformationPage(bool selected)
        {
            _libraryUIManager.OpenCharacterInformationPage(selected);
        }




        /// <summary>
        /// Runs after each save part. Success is ignored so the routine continues.
        /// </summary>
        private void OnScenarioSavePartFinished(RequestResult result)
        {
            if (result.success)
                return;

            // Stops the stored save coroutine and clears its handle before showing the error in
            // the default popup.
            StopCoroutine(_scenarioSavingRoutine);
            _scenarioSavingRoutine = null;

            Popup popup = _createMenuManager.defaultPopup;
            popup.OpenWithLocalizedText(_popupSaveErrorTitle, _popupSaveErrorText, false);
        }


        // Is executed when a page is closed. Gets stored in the MenuManager and handled when the current editor page is closed.
        private MenuExitConditionData OnPageExitConditionCheck()
        {
            // Unsaved node changes and unsaved relation changes both yield the same
            // unsaved-changes prompt. Leaving is allowed only when neither source has changes.
            if (_createNodeEditor.builder.HasChanges)
                return MenuExitConditionData.CreateExitNotOk(_unsavedChangesTitle, _unsavedChangesText);

            if (_relationEditor.HasChanges || _relationEditor.HasRelationsWithChanges)
                return MenuExitConditionData.CreateExitNotOk(_unsavedChangesTitle, _unsavedChangesText);

            return MenuExitConditionData.CreateExitOk();
        }



        /// <summary>
        /// Returns the editor to an empty state. The library pages are reset, every toggle is
        /// switched off with callbacks sent, and data entries and nodes are cleared. The node
        /// editor window is shown and the relation editor window hidden.
        /// </summary>
        public void ResetEditor()
        {
            _libraryUIManager.Browser.ResetInterface();
            _libraryUIManager.InteractablePage.ResetInterface();
            _libraryUIManager.RelationLinkPage.ResetInterface();
            ToggleGroup.SetAllTogglesOff(true);
            _dataEntryManager.ClearDataEntries();
            _createNodeEditor.Clear();
            _createNodeEditor.ToggleWindow(true);
            _relationEditor.ToggleWindow(false);
        }




        public void OnVatalExceptionCaught(string message)
        {
            Debug.LogError(message);
            // Both change flags are dropped so the exit check does not block the return to the
            // previous page, which runs on confirm.
            NodeEditor.builder.SetHasChanges(false);
            _relationEditor.SetHasChanges(false);

            Popup popup = MenuManager.defaultPopup;
            popup.OpenWithLocalizedText(_vatalExceptionTitle, _vatalExceptionText, false);
            popup.onButtonConfirm += _createMenuManager.PreviousPage;
        }
    }
}
