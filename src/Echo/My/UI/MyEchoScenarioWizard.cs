/*
 * Runs a multi-page wizard that creates or edits a conversational scenario with one AI character.
 * It holds working copies of the scenario data, the character content and an optional
 * knowledge-base file until the user saves. SetupCreateMode or SetupEditMode must run first; each
 * fills these copies and tags every page with a mode that pages read back through
 * GetWizardModeForPage. The Update methods write page input into the copies, and saving sends them
 * out in a fixed order: assistants, then the scenario, then any new file, stopping at the first
 * failed step. Voice previews are synthesized at Start so pages can play them later.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Echo.AI;
using Echo.Scenario;
using Echo.Shared.Api;
using ElevenLabs.Voices;
using OpenUtility.Data;
using TMPro;
using UnityEngine;
using UnityEngine.Localization.Settings;
using UnityEngine.UI;

namespace Echo.My.UI
{
    public class MyEchoScenarioWizard : MonoBehaviour
    {
        /// <summary>
        /// Describes the knowledge-base file the wizard will attach: either an existing file that
        /// is only displayed, or new bytes that still need uploading.
        /// </summary>
        public struct AssistantFileInfo
        {
            public string fileName;
            public byte[] data;
            /// <summary>
            /// True only for a non-null array with at least one byte, so Display entries and empty
            /// uploads are never sent.
            /// </summary>
            public bool RequiresUpload => data is { Length: > 0 };

            /// <param name="fileName">Name of the already uploaded file (should be without extension)</param>
            public static AssistantFileInfo Display(string fileName)
            {
                return new AssistantFileInfo
                {
                    fileName = fileName,
                    data = null
                };
            }
            
            public static AssistantFileInfo Upload(string fileName, byte[] data)
            {
                return new AssistantFileInfo
                {
                    fileName = fileName,
                    data = data
                };
            }
        }
        
        [Header("Pages")]
        [SerializeField] private GameObject[] _pages;
        
        [Header("Buttons")]
        [SerializeField] private Button _previousButton;
        [SerializeField] private Button _nextButton;
        [SerializeField] private Button _saveButton;
        
        [Header("Titles")]
        [SerializeField] TMP_Text _title;
        [SerializeField] TMP_Text _subTitle;
        
        [Header("Localization Strings")]
        [SerializeField] private UnityEngine.Localization.LocalizedString _subtitleAvatarModel;
        [SerializeField] private UnityEngine.Localization.LocalizedString _subtitleAvatarSettings;
        [SerializeField] private UnityEngine.Localization.LocalizedString _subtitleEnvironmentModel;
        [SerializeField] private UnityEngine.Localization.LocalizedString _subtitleScenarioDescription;
        [SerializeField] private UnityEngine.Localization.LocalizedString _subtitleSummary;
        [SerializeField] private UnityEngine.Localization.LocalizedString _popupWarningTitle;
        [SerializeField] private UnityEngine.Localization.LocalizedString _popupWarningDuplicateScenarioText;
        [SerializeField] private UnityEngine.Localization.LocalizedString _popupSavingTitle;
        [SerializeField] private UnityEngine.Localization.LocalizedString _popupSavingText;
        [SerializeField] private UnityEngine.Localization.LocalizedString _popupSaveErrorTitle;
        [SerializeField] private UnityEngine.Localization.LocalizedString _popupSaveErrorText;
        [SerializeField] private UnityEngine.Localization.LocalizedString _editModePageTitle;
        [SerializeField] private UnityEngine.Localization.LocalizedString _createModePageTitle;

        [Header("Voice Preview")]
        [SerializeField] UnityEngine.Localization.LocalizedString _voicePreviewText;
        
        [Header("Breadcrumbs")]
        [SerializeField] private Button[] _breadcrumbs;
        
        /// <summary>
        /// A page starts in the mode the wizard was opened in and switches to EDIT once the user
        /// navigates away from it, so returning to it presents its values as already entered.
        /// </summary>
        private readonly Dictionary<GameObject, ScenarioWizardMode> _pageModes = new ();
        /// <summary>
        /// Keyed by voice identifier and filled by InitializeVoicePreviews.
        /// </summary>
        private readonly Dictionary<string, RemoteAIResponse> _voicePreviews = new ();
        
        private ScenarioWizardMode _modeOpenedIn;
        private ScenarioData _scenarioData;
        private AICharacterContent _characterContent;
        private int _pageIndex;
        private Coroutine _scenarioSavingRoutine;
        private MyEchoMenuManager _menuManager;

        /// <summary>
        /// Null when no file is attached; otherwise either a displayed existing file or a pending
        /// upload.
        /// </summary>
        private AssistantFileInfo? _fileUpload;
        
        // Properties
        public AICharacterContent CharacterContent => _characterContent;
        public ScenarioData ScenarioData => _scenarioData;
        public string FileToDisplay => _fileUpload?.fileName;
        
        // Monobehaviour Functions
        private void Awake()
        {
            _menuManager = GetComponentInParent<MyEchoMenuManager>();
        }

        private async void Start()
        {
            // Because Start is async void, exceptions from loading previews are not observed here,
            // and previews may still be loading when pages ask for them.
            await InitializeVoicePreviews();
        }

        private void OnEnable()
        {
            // Every enable restarts at the first page.
            OpenPage(0);
        }
        
        // Public Functions
        public void SetupCreateMode()
        {
            foreach (var page in _pages)
            {
                _pageModes[page] = ScenarioWizardMode.CREATE;
            }
            
            _modeOpenedIn = ScenarioWizardMode.CREATE;
            // Create mode starts from the IndividualConversational template and default character
            // content, with the save button disabled here.
            _scenarioData = ScenarioData.IndividualConversational;
            _characterContent = AICharacterContent.Default;
            _fileUpload = null;
            
            _saveButton.interactable = false;
            
            SetPageTitleForMode(ScenarioWizardMode.CREATE);
        }
        
        public void SetupEditMode(AICharacterScenarioEntry entry)
        {
            foreach (var page in _pages)
            {
                _pageModes[page] = ScenarioWizardMode.EDIT;
            }
            
            _modeOpenedIn = ScenarioWizardMode.EDIT;
            _scenarioData = entry.data;
            ScenarioContent data = _scenarioData.scenarioContent;
            ScenarioMetaData meta = data.meta;
            // Edited scenarios are forced to conversational and auto-start; the content and meta
            // are read out, changed and assigned back so the changes land in _scenarioData.
            meta.interactionType = "conversational";
            meta.usesAutoStart = true;
            data.meta = meta;
            _scenarioData.scenarioContent = data;
            
            // Assumes the scenario has at least one AI character; only the first one is edited.
            AICharacterData characterData = _scenarioData.scenarioContent.aiCharacters[0];
            _characterContent = characterData.characterContent;
            string knowledgeFile = MyEcho.ai.GetLoadedFileForAssistant(characterData.assistantIdentifier, AssistantFilePurpose.KnowledgeBase);
            // An existing knowledge-base file is shown without data, so saving will not upload it
            // again.
            _fileUpload = knowledgeFile != null ? AssistantFileInfo.Display(knowledgeFile) : null;
            
            _saveButton.interactable = true;

            SetPageTitleForMode(ScenarioWizardMode.EDIT);
        }

        public ScenarioWizardMode GetWizardModeForPage(GameObject page)
        {
            // The dictionary indexer throws KeyNotFoundException for a page not in _pages, or
            // before either Setup method has run.
            return _pageModes[page];
        }
        
        public void UploadFile(string fileName, byte[] data)
        {
            // Replaces any displayed or pending file; the bytes are only uploaded when the
            // scenario is saved.
            _fileUpload = AssistantFileInfo.Upload(fileName, data);
        }
        
        /// <param name="callback">Optional callback with the request result. If provided, invokes with immediately success state if in create mode.</param>
        public void DeleteFile(Action<RequestResult> callback = null)
        {
            // Create mode has nothing uploaded yet, so the file is dropped locally and success is
            // reported at once.
            if (_modeOpenedIn == ScenarioWizardMode.EDIT)
            {
                if (_fileUpload == null)
                {
                    Debug.LogWarning("Cannot delete file because no file is currently uploaded or displayed.");
                    return;
                }
                
                string name = _fileUpload.Value.fileName;
                string assistantId = _scenarioData.scenarioContent.aiCharacters[0].assistantIdentifier;

                string[] files = MyEcho.ai.GetLoadedFilesForAssistant(assistantId);
                // A file chosen in this session but not yet uploaded is absent from the
                // assistant's loaded files, so it is cleared locally and reported as deleted.
                if (files == null || !files.Contains(name))
                {
                    callback?.Invoke(RequestResult.CreateSuccess());
                    _fileUpload = null;
                    return;
                }
                
                // The callback receives the deletion result; _fileUpload is cleared right after
                // the request is issued, without waiting for that result.
                MyEcho.ai.DeleteVectorStoreFileForForAssistant(assistantId, _fileUpload.Value.fileName, callback);
            }
            else
            {
                callback?.Invoke(RequestResult.CreateSuccess());
            }
            
            _fileUpload = null;
        }
        
        /// <summary>
        /// Deletes the currently uploaded file. Requires the wizard to be opened in edit mode.
        /// </summary>
        public IEnumerator DeleteFileRoutine()
        {
            // Same checks as DeleteFile, but it waits for the deletion request and takes no
            // callback. In create mode nothing is changed and _fileUpload keeps its value.
            if (_modeOpenedIn == ScenarioWizardMode.EDIT)
            {
                if (_fileUpload == null)
                {
                    Debug.LogWarning("Cannot delete file because no file is currently uploaded or displayed.");
                    yield break;
                }
                
                string name = _fileUpload.Value.fileName;
                string assistantId = _scenarioData.scenarioContent.aiCharacters[0].assistantIdentifier;

                string[] files = MyEcho.ai.GetLoadedFilesForAssistant(assistantId);
                if (files == null || !files.Contains(name))
                {
                    _fileUpload = null;
                    yield break;
                }
                
                yield return MyEcho.ai.DeleteVectorStoreFileForForAssistant(assistantId, _fileUpload.Value.fileName);
            }
            else
            {
                yield break;
            }
            
            _fileUpload = null;
        }
        
        public void UpdateModelIdentifier(string modelIdentifier)
        {
            _scenarioData.modelIdentifier = modelIdentifier;
        }
        
        public void UpdateCharacterType(AICharacterType type)
        {
            _characterContent.type = type;
        }
        
        public void UpdateCharacterPreset(AICharacterPreset preset)
        {
            _characterContent.preset = preset;
        }
        
        public void UpdateCharacterName(string characterName)
        {
            // The character name also becomes the scenario title, which SaveScenario uses for its
            // duplicate check.
            ScenarioContent sceneContent = _scenarioData.scenarioContent;
            ScenarioMetaData meta = sceneContent.meta;
            meta.title = characterName;
            
            sceneContent.meta = meta;
            _scenarioData.scenarioContent = sceneContent;
            
            _characterContent.name = characterName;
        }
        
        public void UpdateCharacterVoice(AICharacterVoice voice)
        {
            // Voice and language are always taken from the same AICharacterVoice entry.
            _characterContent.voiceIdentifier = voice.voiceIdentifier;
            _characterContent.language = voice.language;
        }
        
        public void UpdateCharacterPersonality(AICharacterPersonality personality)
        {
            _characterContent.personality = personality;
        }
        
        public void UpdateCharacterBackstory(string backstory)
        {
            _characterContent.backstory = backstory;
        }
        
        public void UpdateCharacterDescription(string newDescription)
        {
            ScenarioContent data = _scenarioData.scenarioContent;
            ScenarioMetaData meta = data.meta;
            meta.description = newDescription;
            
            data.meta = meta;
            _scenarioData.scenarioContent = data;
        }
        
        // Page management
        public void NextPage()
        {
            if (_pageIndex < _pages.Length - 1)
            {
                // Marks the page being left as EDIT before moving on; does nothing on the last
                // page.
                _pageModes[_pages[_pageIndex]] = ScenarioWizardMode.EDIT;
                
                _pageIndex++;
                OpenPage(_pageIndex);
            }
        }

        public void PreviousPage()
        {
            if (_pageIndex > 0)
            {
                // Likewise marks the page being left as EDIT; does nothing on the first page.
                _pageModes[_pages[_pageIndex]] = ScenarioWizardMode.EDIT;
                
                _pageIndex--;
                OpenPage(_pageIndex);
            }
        }

        public void OpenPage(int index)
        {
            // The index is not range-checked, so an index outside _pages hides every page. The
            // subtitle, buttons and breadcrumbs are then refreshed for the new index.
            _pageIndex = index;
            for (int i = 0; i < _pages.Length; i++)
            {
                if (i == index)
                {
                    _pages[i].SetActive(true);
                }
                else
                {
                    _pages[i].SetActive(false);
                }
            }
            
            SetSubTitle();
            ToggleNavigationButtons();
            ToggleBreadcrumbs();
        }

        public AudioClip GetPreviewVoiceAudio(string voiceIdentifier)
        {
            // Returns null when the voice has no preview or its synthesis has not finished, so
            // callers must handle null.
            if (!_voicePreviews.TryGetValue(voiceIdentifier, out RemoteAIResponse preview))
            {
                Debug.LogWarning("Can't return voice preview. No voice preview found for voice ID: " + voiceIdentifier);
                return null;
            }

            if (!preview.IsLoaded)
            {
                Debug.LogWarning("Can't return voice preview. Voice preview not loaded for voice ID: " + voiceIdentifier);
                return null;
            }
            
            return preview.Clip;
        }

        public void SaveScenario()
        {
            var popup = _menuManager.defaultPopup;
            
            string scenarioTitle = _scenarioData.scenarioContent.meta.title;
            if (_modeOpenedIn == ScenarioWizardMode.CREATE)
            {
                // A non-empty scenarioIdentifier on the lookup result is treated as an existing
                // scenario with the same title; edit mode skips this check.
                ScenarioData existingScenario = MyEcho.scenarios.GetScenarioByTitle(scenarioTitle);
                if (!string.IsNullOrEmpty(existingScenario.scenarioIdentifier))
                {
                    popup.OpenWithLocalizedText(_popupWarningTitle, _popupWarningDuplicateScenarioText);
                    return;
                }
            }
            
            StartSavingScenario();
        }
        
        // Private Functions
        private void StartSavingScenario()
        {
            // The timestamp uses local time as day-month-year hour:minute, and every save marks
            // the scenario unpublished.
            _scenarioData.lastUpdated = DateTime.Now.ToString("dd-MM-yyyy HH:mm");
            _scenarioData.published = false;
            
            switch (_modeOpenedIn)
            {
                case ScenarioWizardMode.CREATE:
                {
                    // In create mode the character goes into the first slot if the template
                    // already has one, or is added through FromContent otherwise. Either way it
                    // ends up at index 0, which the save routine and later edits read.
                    if (_scenarioData.scenarioContent.aiCharacters.Count > 0)
                    {
                        AICharacterData existingCharacter = _scenarioData.scenarioContent.aiCharacters[0];
                        existingCharacter.characterContent = _characterContent;
                        _scenarioData.scenarioContent.aiCharacters[0] = existingCharacter;
                        break;
                    }
                    AICharacterData aiCharacter = AICharacterData.FromContent(_characterContent);
                    _scenarioData.scenarioContent.aiCharacters.Add(aiCharacter);
                    break;
                }

                case ScenarioWizardMode.EDIT:
                {
                    // Edit mode always overwrites the first character's content while keeping its
                    // other fields, such as the assistant identifier.
                    AICharacterData aiCharacter = _scenarioData.scenarioContent.aiCharacters[0];
                    aiCharacter.characterContent = _characterContent;
                    _scenarioData.scenarioContent.aiCharacters[0] = aiCharacter;
                    break;
                }
            }
            
            var coroutine = ScenarioSavingRoutine();
            var popup = _menuManager.defaultPopup;
            // The popup runs the saving routine and then calls OnScenarioSaved; the returned
            // Coroutine is kept so OnScenarioPartSaved can stop it on failure.
            _scenarioSavingRoutine = popup.OpenForRoutineLocalized(
                _popupSavingTitle,
                _popupSavingText,
                coroutine,
                OnScenarioSaved);
        }
        
        private IEnumerator ScenarioSavingRoutine()
        {
            UserInOrganization user = MyEcho.authentication.currentUser;

            // The options include all loaded interactables, when any are loaded, and the attached
            // file's name as the vector store, whether that file is new or already uploaded.
            var options = CreateOrModifyAssistantOptions.Empty;
            if (MyEcho.interactables.HasLoadedInteractables)
            {
                InteractableData[] interactables = MyEcho.interactables.GetLoadedInteractables();
                options = options.WithInteractableData(interactables);
            }

            if (_fileUpload != null)
            {
                string[] vectorStore = { _fileUpload.Value.fileName };
                options = options.WithVectorStore(vectorStore);
            }
            
            // Order matters: the assistant request runs first, the scenario is uploaded next, and
            // the file upload reads the first character's assistant identifier only after both
            // have run.
            yield return MyEcho.ai.CreateOrModifyAssistantsForScenarioRoutine(user.organization, _scenarioData, options, OnScenarioPartSaved);
            yield return MyEcho.scenarios.UploadScenarioRoutine(user, _scenarioData, OnScenarioPartSaved);

            if (_fileUpload != null)
            {
                //Only upload the file if it's new
                if (_fileUpload.Value.RequiresUpload)
                {
                    string assistantId = _scenarioData.scenarioContent.aiCharacters[0].assistantIdentifier;
                    yield return MyEcho.ai.UploadVectorStoreFileForAssistantRoutine(
                        assistantId,
                        _fileUpload.Value.fileName,
                        _fileUpload.Value.data,
                        OnScenarioPartSaved
                    );
                }
            }
        }
        
        /// <summary>
        /// Called after each save step. Successes are ignored; the first failure stops the saving
        /// routine so later steps do not run, then shows the error popup.
        /// </summary>
        private void OnScenarioPartSaved(RequestResult result)
        {
            if (result.success)
            {
                return;
            }

            StopCoroutine(_scenarioSavingRoutine);
            _scenarioSavingRoutine = null;
            _menuManager.defaultPopup.OpenWithLocalizedText(_popupSaveErrorTitle, _popupSaveErrorText);
        }
        
        private void OnScenarioSaved(Popup popup)
        {
            // Closes the saving popup and returns to the dashboard page.
            popup.Close();
            
            _menuManager.OpenPageByName("[Dashboard]");
        }
        
        private async Task InitializeVoicePreviews()
        {
            AICharacterVoice[] voices = MyEcho.ai.LoadedVoiceData;
            var client = MyEcho.ai.ElevenLabsClient;
            var table = _voicePreviewText.TableReference;
            var entry = _voicePreviewText.TableEntryReference;

            //Do this sequentially to prevent concurrency issues with ElevenLabs
            for (int i = 0; i < voices.Length; i++)
            {
                string voiceId = voices[i].voiceIdentifier;
                // Each preview text is localized into the voice's own language, found from its ISO
                // 639 code, and then synthesized with the matching ElevenLabs voice.
                string identifier = LocalizationUtility.IdentifierFromISO639(voices[i].language);
                var locale = LocalizationSettings.AvailableLocales.GetLocale(identifier);
                string localizedContent = await LocalizationSettings.StringDatabase.GetLocalizedStringAsync(table, entry, locale).Task;
                Voice elevenLabsVoice = MyEcho.ai.GetLoadedVoiceById(voiceId);
                
                var response = new RemoteAIResponse(localizedContent);
                await response.LoadAsync(client, elevenLabsVoice);
                
                Debug.Log($"Loaded voice preview: {voices[i].name} - ({elevenLabsVoice.Name}). Loaded: {response.IsLoaded}");
                // Stored even when loading failed; GetPreviewVoiceAudio then reports it as not
                // loaded.
                _voicePreviews[voiceId] = response;
            }
        }

        private void ToggleNavigationButtons()
        {
            int lastPage = _pages.Length - 1;

            // Previous is hidden on the first page and Next on the last; with a single page both
            // are hidden.
            _previousButton.gameObject.SetActive(_pageIndex != 0);
            _nextButton.gameObject.SetActive(_pageIndex != lastPage);
        }
        
        private void ToggleBreadcrumbs()
        {
            foreach (var breadcrumb in _breadcrumbs)
            {
                breadcrumb.interactable = false;
            }

            if (_pageIndex == 0)
            {
                _breadcrumbs[0].interactable = true;
            }
            else
            {
                // Breadcrumbs 0 through 2 × page index are enabled; for example, page 2 enables
                // indices 0 to 4. The length bound stops the loop from running past _breadcrumbs
                // on later pages, and page 0 enables only the first.
                int lastEnabledBreadcrumb = 1 + _pageIndex * 2;
                for (int i = 0; i < lastEnabledBreadcrumb && i < _breadcrumbs.Length; i++)
                {
                    _breadcrumbs[i].interactable = true;
                }
            }
        }
        
        private void SetSubTitle()
        {
            // Set subtitle based on page index
            switch (_pageIndex)
            {
                case 0:
                    LocalizationUtility.SetLocalizedString(_subTitle, _subtitleAvatarModel);
                    break;
                case 1:
                    LocalizationUtility.SetLocalizedString(_subTitle, _subtitleEnvironmentModel);
                    break;
                case 2:
                    LocalizationUtility.SetLocalizedString(_subTitle, _subtitleAvatarSettings);
                    break;
                case 3:
                    LocalizationUtility.SetLocalizedString(_subTitle, _subtitleScenarioDescription);
                    break;
                case 4:
                    LocalizationUtility.SetLocalizedString(_subTitle, _subtitleSummary);
                    break;
            }
        }
        
        private void SetPageTitleForMode(ScenarioWizardMode mode)
        {
            // Any mode other than these two leaves the title unchanged.
            switch (mode)
            {
                case ScenarioWizardMode.CREATE:
                    LocalizationUtility.SetLocalizedString(_title, _createModePageTitle);
                    break;
                case ScenarioWizardMode.EDIT:
                    LocalizationUtility.SetLocalizedString(_title, _editModePageTitle);
                    break;
            }
        }
    }
}
