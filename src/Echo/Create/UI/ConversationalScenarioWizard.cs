using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Echo.AI;
using Echo.Scenario;
using Echo.Shared.Api;
using ElevenLabs.Voices;
using Newtonsoft.Json.Linq;
using OpenUtility.Data;
using TMPro;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;
using UnityEngine.Networking;
using UnityEngine.UI;

namespace Echo.Create.UI
{
    /// <summary>
    /// The wizard that creates or edits a conversational scenario: one AI character (model, settings, knowledge
    /// file, mail template and illustrations) in an environment. Its pages change the working copy held here;
    /// saving creates or modifies the character's assistant, uploads the new files and stores the scenario with
    /// its creation data (the backstory versions).
    /// </summary>
    public class ConversationalScenarioWizard : MonoBehaviour
    {
        /// <summary>
        /// A file of the assistant: one already uploaded (only its name to display) or one to upload on saving.
        /// </summary>
        public struct AssistantFileInfo
        {
            public string fileName;
            public byte[] data;
            public bool RequiresUpload => data is { Length: > 0 };

            /// <param name="fileName">Name of the already uploaded file.</param>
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

        /// <summary>
        /// The illustrations added in this session, uploaded on saving.
        /// </summary>
        public struct AssistantMediaInfo
        {
            public struct MediaData
            {
                public string fileName;
                public byte[] fileBytes;
                public AICharacterIllustration meta;
            }

            public List<MediaData> files;
        }

        public event Action Closed;
        public event Action ScenarioSaved;

        [Header("Pages")]
        [SerializeField] private GameObject[] _pages;

        [Header("Buttons")]
        [SerializeField] private Button _previousButton;
        [SerializeField] private Button _nextButton;
        [SerializeField] private Button _saveButton;

        [Header("Titles")]
        [SerializeField] private TMP_Text _title;
        [SerializeField] private TMP_Text _subTitle;

        [Header("Localization Strings")]
        [SerializeField] private LocalizedString _subtitleAvatarModel;
        [SerializeField] private LocalizedString _subtitleAvatarSettings;
        [SerializeField] private LocalizedString _subtitleEnvironmentModel;
        [SerializeField] private LocalizedString _subtitleScenarioDescription;
        [SerializeField] private LocalizedString _subtitleSummary;
        [SerializeField] private LocalizedString _popupWarningTitle;
        [SerializeField] private LocalizedString _popupWarningDuplicateScenarioText;
        [SerializeField] private LocalizedString _popupSavingTitle;
        [SerializeField] private LocalizedString _popupSavingText;
        [SerializeField] private LocalizedString _popupSaveErrorTitle;
        [SerializeField] private LocalizedString _popupSaveErrorText;
        [SerializeField] private LocalizedString _editModePageTitle;
        [SerializeField] private LocalizedString _createModePageTitle;

        [Header("Voice Preview")]
        [SerializeField] private LocalizedString _voicePreviewText;

        [Header("Breadcrumbs")]
        [SerializeField] private Button[] _breadcrumbs;

        private const string MAIL_TEMPLATE_PURPOSE = "mail_template";
        private const string PRESENTATION_PURPOSE = "presentation";

        private readonly Dictionary<GameObject, ScenarioWizardMode> _pageModes = new();
        private readonly Dictionary<string, RemoteAIResponse> _voicePreviews = new();

        private ScenarioWizardMode _modeOpenedIn;
        private ScenarioData _scenarioData;
        private ScenarioCreationData _creationData;
        private AICharacterContent _characterContent;
        private int _pageIndex;
        private Coroutine _scenarioSavingRoutine;
        private CreateMenuManager _menuManager;
        private bool _hasBackstoryConcept;

        private AssistantFileInfo? _fileUpload;
        private AssistantFileInfo? _mailTemplateUpload;
        private AssistantMediaInfo? _mediaToUpload;

        // Properties
        public AICharacterContent CharacterContent => _characterContent;
        public ScenarioData ScenarioData => _scenarioData;
        public ScenarioCreationData CreationData => _creationData;
        public string FileToDisplay => _fileUpload?.fileName;
        public string MailTemplateToDisplay => _mailTemplateUpload?.fileName;
        public AssistantMediaInfo? MediaToUpload => _mediaToUpload;

        // Monobehaviour Functions
        private void Awake()
        {
            _menuManager = GetComponentInParent<CreateMenuManager>();
        }

        private async void Start()
        {
            await InitializeVoicePreviews();
        }

        private void OnEnable()
        {
            OpenPage(0);
        }

        private void OnDisable()
        {
            Closed?.Invoke();
        }

        // Public Functions
        public void SetupCreateMode()
        {
            foreach (var page in _pages)
            {
                _pageModes[page] = ScenarioWizardMode.CREATE;
            }

            _modeOpenedIn = ScenarioWizardMode.CREATE;
            _scenarioData = ScenarioData.IndividualConversational;
            _characterContent = AICharacterContent.Default;
            _creationData = NewCreationData(_scenarioData.scenarioIdentifier);
            _fileUpload = null;
            _mailTemplateUpload = null;
            _mediaToUpload = null;
            _hasBackstoryConcept = false;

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
            meta.interactionType = "conversational";
            meta.usesAutoStart = true;
            data.meta = meta;
            _scenarioData.scenarioContent = data;

            AICharacterData characterData = _scenarioData.scenarioContent.aiCharacters[0];
            _characterContent = characterData.characterContent;

            ScenarioCreationData creationData = EchoCreate.scenarios.GetCreationDataByIdentifier(_scenarioData.scenarioIdentifier);
            _creationData = creationData.IsValid() ? creationData.DeepCopy() : NewCreationData(_scenarioData.scenarioIdentifier);

            string assistantId = characterData.assistantIdentifier;
            string knowledgeFile = EchoCreate.ai.GetLoadedFileForAssistant(assistantId, AssistantFilePurpose.KnowledgeBase);
            string mailTemplate = EchoCreate.ai.GetLoadedFileForAssistant(assistantId, AssistantFilePurpose.MailTemplate);
            _fileUpload = knowledgeFile != null ? AssistantFileInfo.Display(knowledgeFile) : null;
            _mailTemplateUpload = mailTemplate != null ? AssistantFileInfo.Display(mailTemplate) : null;
            _mediaToUpload = null;
            _hasBackstoryConcept = false;

            _saveButton.interactable = true;

            SetPageTitleForMode(ScenarioWizardMode.EDIT);
        }

        public ScenarioWizardMode GetWizardModeForPage(GameObject page)
        {
            return _pageModes[page];
        }

        public void UploadFile(string fileName, byte[] data)
        {
            _fileUpload = AssistantFileInfo.Upload(fileName, data);
        }

        /// <summary>
        /// Deletes the knowledge file: a file not uploaded yet is dropped, an uploaded one is deleted from the assistant.
        /// </summary>
        public IEnumerator DeleteFileRoutine()
        {
            if (_fileUpload == null)
            {
                Debug.LogWarning("Cannot delete file because no file is currently uploaded or displayed.");
                yield break;
            }

            AssistantFileInfo file = _fileUpload.Value;
            _fileUpload = null;

            if (file.RequiresUpload || _modeOpenedIn != ScenarioWizardMode.EDIT)
            {
                yield break;
            }

            string assistantId = _scenarioData.scenarioContent.aiCharacters[0].assistantIdentifier;
            string[] files = EchoCreate.ai.GetLoadedFilesForAssistant(assistantId);
            if (files == null || !files.Contains(file.fileName))
            {
                yield break;
            }

            yield return EchoCreate.ai.DeleteVectorStoreFileForAssistantRoutine(assistantId, file.fileName);
        }

        public void UploadEmailTemplate(string fileName, byte[] data)
        {
            _mailTemplateUpload = AssistantFileInfo.Upload(fileName, data);
        }

        /// <summary>
        /// Deletes the mail template: a template not uploaded yet is dropped, an uploaded one is deleted from the blob storage.
        /// </summary>
        public IEnumerator DeleteMailTemplateRoutine()
        {
            if (_mailTemplateUpload == null)
            {
                Debug.LogWarning("Cannot delete mail template because no template is currently uploaded or displayed.");
                yield break;
            }

            AssistantFileInfo template = _mailTemplateUpload.Value;
            _mailTemplateUpload = null;
            _characterContent.mail.templateUrl = null;

            if (template.RequiresUpload || _modeOpenedIn != ScenarioWizardMode.EDIT)
            {
                yield break;
            }

            UserInOrganization user = EchoCreate.authentication.currentUser;
            string assistantId = _scenarioData.scenarioContent.aiCharacters[0].assistantIdentifier;
            using UnityWebRequest request = AzureWebRequest.DeleteBlobFile(user, template.fileName, ("assistant_id", assistantId), ("purpose", MAIL_TEMPLATE_PURPOSE));
            yield return request.SendWebRequest();

            if (request.result != UnityWebRequest.Result.Success)
            {
                Debug.LogWarning($"Failed to delete mail template {template.fileName} with error: {request.error}");
                yield break;
            }

            EchoCreate.ai.DeleteLocalFileForAssistant(assistantId, template.fileName);
        }

        public void AddCharacterIllustration(string fileName, byte[] fileBytes, AICharacterIllustration illustration)
        {
            AssistantMediaInfo media = _mediaToUpload ?? new AssistantMediaInfo { files = new List<AssistantMediaInfo.MediaData>() };
            media.files.Add(new AssistantMediaInfo.MediaData
            {
                fileName = fileName,
                fileBytes = fileBytes,
                meta = illustration
            });
            _mediaToUpload = media;
        }

        /// <summary>
        /// Replaces the illustration with the same title, whether it is uploaded already or still to upload.
        /// </summary>
        public void UpdateCharacterIllustration(AICharacterIllustration illustration)
        {
            List<AICharacterIllustration> illustrations = _characterContent.presentation.illustrations;
            int index = illustrations?.FindIndex(i => i.title == illustration.title) ?? -1;
            if (index != -1)
            {
                illustrations[index] = illustration;
                return;
            }

            List<AssistantMediaInfo.MediaData> files = _mediaToUpload?.files;
            int mediaIndex = files?.FindIndex(m => m.meta.title == illustration.title) ?? -1;
            if (mediaIndex != -1)
            {
                AssistantMediaInfo.MediaData media = files[mediaIndex];
                media.meta = illustration;
                files[mediaIndex] = media;
            }
        }

        public void RemoveAICharacterIllustration(AICharacterIllustration illustration)
        {
            _characterContent.presentation.illustrations?.RemoveAll(i => i.title == illustration.title);

            if (_mediaToUpload.HasValue)
            {
                _mediaToUpload.Value.files.RemoveAll(m => m.meta.title == illustration.title);
                if (_mediaToUpload.Value.files.Count == 0)
                {
                    _mediaToUpload = null;
                }
            }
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
            ScenarioContent sceneContent = _scenarioData.scenarioContent;
            ScenarioMetaData meta = sceneContent.meta;
            meta.title = characterName;

            sceneContent.meta = meta;
            _scenarioData.scenarioContent = sceneContent;

            _characterContent.name = characterName;
        }

        public void UpdateCharacterVoice(AICharacterVoice voice)
        {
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

        /// <summary>
        /// Marks the current backstory as a new concept: saving stores it as the next backstory version.
        /// </summary>
        public void SetCharacterBackstoryConcept()
        {
            _hasBackstoryConcept = true;
        }

        public void ResetCharacterBackstoryConcept()
        {
            _hasBackstoryConcept = false;
        }

        /// <param name="index">Dropdown index: 0 off, 1 on.</param>
        public void UpdateMemoryUsage(int index)
        {
            _characterContent.memory.enabled = index == 1;
        }

        /// <param name="index">Dropdown index: 0 off, 1 on.</param>
        public void UpdateEmailUsage(int index)
        {
            _characterContent.mail.enabled = index == 1;
        }

        /// <param name="index">Dropdown index: 0 off, 1 on.</param>
        public void UpdateInternetUsage(int index)
        {
            _characterContent.internet.enabled = index == 1;
        }

        /// <summary>
        /// The scenario can be saved once the character has a name, the scenario a description, a custom character
        /// a backstory, and every illustration a description.
        /// </summary>
        public void ValidateSavingAvailability()
        {
            bool hasName = !string.IsNullOrWhiteSpace(_characterContent.name);
            bool hasDescription = !string.IsNullOrWhiteSpace(_scenarioData.scenarioContent.meta.description);
            bool hasBackstory = _characterContent.preset != AICharacterPreset.CUSTOM || !string.IsNullOrWhiteSpace(_characterContent.backstory);
            bool illustrationsDescribed =
                (_characterContent.presentation.illustrations ?? new List<AICharacterIllustration>()).All(i => !string.IsNullOrWhiteSpace(i.description))
                && (_mediaToUpload?.files ?? new List<AssistantMediaInfo.MediaData>()).All(m => !string.IsNullOrWhiteSpace(m.meta.description));

            _saveButton.interactable = hasName && hasDescription && hasBackstory && illustrationsDescribed;
        }

        // Page management
        public void NextPage()
        {
            if (_pageIndex < _pages.Length - 1)
            {
                _pageModes[_pages[_pageIndex]] = ScenarioWizardMode.EDIT;

                _pageIndex++;
                OpenPage(_pageIndex);
            }
        }

        public void PreviousPage()
        {
            if (_pageIndex > 0)
            {
                _pageModes[_pages[_pageIndex]] = ScenarioWizardMode.EDIT;

                _pageIndex--;
                OpenPage(_pageIndex);
            }
        }

        public void OpenPage(int index)
        {
            _pageIndex = index;
            for (int i = 0; i < _pages.Length; i++)
            {
                _pages[i].SetActive(i == index);
            }

            SetSubTitle();
            ToggleNavigationButtons();
            ToggleBreadcrumbs();
        }

        public AudioClip GetPreviewVoiceAudio(string voiceIdentifier)
        {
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
                ScenarioData existingScenario = EchoCreate.scenarios.GetScenarioByTitle(scenarioTitle);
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
            _scenarioData.lastUpdated = DateTime.Now.ToString("dd-MM-yyyy HH:mm");
            _scenarioData.published = false;

            switch (_modeOpenedIn)
            {
                case ScenarioWizardMode.CREATE:
                {
                    AICharacterData aiCharacter = AICharacterData.FromContent(_characterContent);
                    _scenarioData.scenarioContent.aiCharacters.Clear();
                    _scenarioData.scenarioContent.aiCharacters.Add(aiCharacter);
                    break;
                }

                case ScenarioWizardMode.EDIT:
                {
                    StoreCharacterContent();
                    break;
                }
            }

            var coroutine = ScenarioSavingRoutine();
            var popup = _menuManager.defaultPopup;
            _scenarioSavingRoutine = popup.OpenForRoutineLocalized(
                _popupSavingTitle,
                _popupSavingText,
                coroutine,
                OnScenarioSaved);
        }

        private IEnumerator ScenarioSavingRoutine()
        {
            UserInOrganization user = EchoCreate.authentication.currentUser;

            var options = CreateOrModifyAssistantOptions.Empty;
            if (EchoCreate.interactables.HasLoadedInteractables)
            {
                InteractableData[] interactables = EchoCreate.interactables.GetLoadedInteractables();
                options = options.WithInteractableData(interactables);
            }

            if (_fileUpload != null)
            {
                options = options.WithVectorStore(_fileUpload.Value.fileName);
            }

            yield return EchoCreate.ai.CreateOrModifyAssistantsForScenarioRoutine(user.organization, _scenarioData, options, OnScenarioPartSaved);

            string assistantId = _scenarioData.scenarioContent.aiCharacters[0].assistantIdentifier;

            // Only upload the files that are new
            if (_fileUpload is { RequiresUpload: true })
            {
                AssistantFileInfo file = _fileUpload.Value;
                yield return EchoCreate.ai.UploadVectorStoreFileForAssistantRoutine(assistantId, file.fileName, file.data, OnScenarioPartSaved);
                _fileUpload = AssistantFileInfo.Display(file.fileName);
            }

            bool hasNewPresentationFiles = false;
            if (_mailTemplateUpload is { RequiresUpload: true })
            {
                AssistantFileInfo template = _mailTemplateUpload.Value;
                string templateUrl = null;
                yield return UploadBlobFileRoutine(user, template.fileName, template.data, assistantId, MAIL_TEMPLATE_PURPOSE, url => templateUrl = url);
                if (templateUrl == null)
                {
                    yield break;
                }

                _characterContent.mail.templateUrl = templateUrl;
                EchoCreate.ai.AddLocalFileForAssistant(assistantId, template.fileName, AssistantFileSource.BlobStorage, AssistantFilePurpose.MailTemplate);
                _mailTemplateUpload = AssistantFileInfo.Display(template.fileName);
                hasNewPresentationFiles = true;
            }

            if (_mediaToUpload.HasValue)
            {
                _characterContent.presentation.illustrations ??= new List<AICharacterIllustration>();
                foreach (AssistantMediaInfo.MediaData media in _mediaToUpload.Value.files.ToArray())
                {
                    string mediaUrl = null;
                    yield return UploadBlobFileRoutine(user, media.fileName, media.fileBytes, assistantId, PRESENTATION_PURPOSE, url => mediaUrl = url);
                    if (mediaUrl == null)
                    {
                        yield break;
                    }

                    AICharacterIllustration illustration = media.meta;
                    illustration.url = mediaUrl;
                    _characterContent.presentation.illustrations.Add(illustration);
                    _mediaToUpload.Value.files.Remove(media);
                }

                _mediaToUpload = null;
                hasNewPresentationFiles = true;
            }

            if (hasNewPresentationFiles)
            {
                // The assistant presents the new illustrations and mail template from their urls
                StoreCharacterContent();
                yield return EchoCreate.ai.CreateOrModifyAssistantsForScenarioRoutine(user.organization, _scenarioData, options, OnScenarioPartSaved);
            }

            yield return EchoCreate.scenarios.UploadScenarioRoutine(user, _scenarioData, OnScenarioPartSaved);

            if (_hasBackstoryConcept)
            {
                AddBackstoryVersion(_scenarioData.scenarioContent.aiCharacters[0].characterIdentifier, _characterContent.backstory);
                _hasBackstoryConcept = false;
            }

            yield return EchoCreate.scenarios.UploadCreationDataRoutine(user, _creationData, OnScenarioPartSaved);

            ScenarioSaved?.Invoke();
        }

        /// <summary>
        /// Uploads a file of the assistant to the blob storage and hands on its url (null when the upload failed).
        /// </summary>
        private IEnumerator UploadBlobFileRoutine(UserInOrganization user, string fileName, byte[] data, string assistantId, string purpose, Action<string> onUploaded)
        {
            using UnityWebRequest request = AzureWebRequest.PostBlobFile(user, fileName, data, ("assistant_id", assistantId), ("purpose", purpose));
            yield return request.SendWebRequest();

            if (request.result != UnityWebRequest.Result.Success)
            {
                OnScenarioPartSaved(RequestResult.CreateError(request.error));
                onUploaded(null);
                yield break;
            }

            JObject response = JObject.Parse(request.downloadHandler.text.DecryptString());
            onUploaded((string)response["url"]);
        }

        private void StoreCharacterContent()
        {
            AICharacterData aiCharacter = _scenarioData.scenarioContent.aiCharacters[0];
            aiCharacter.characterContent = _characterContent;
            _scenarioData.scenarioContent.aiCharacters[0] = aiCharacter;
        }

        /// <summary>
        /// Adds the backstory as the character's next version in the creation data.
        /// </summary>
        private void AddBackstoryVersion(string characterIdentifier, string backstory)
        {
            List<AICharacterCreationData> characters = _creationData.scenarioContent.aiCharacters;
            int index = characters.FindIndex(c => c.characterIdentifier == characterIdentifier);
            if (index == -1)
            {
                characters.Add(new AICharacterCreationData
                {
                    characterIdentifier = characterIdentifier,
                    characterContent = new AICharacterCreationContent
                    {
                        nodePosition = "0,0",
                        backstoryVersions = new List<AICharacterBackstoryVersion>()
                    }
                });
                index = characters.Count - 1;
            }

            List<AICharacterBackstoryVersion> versions = characters[index].characterContent.backstoryVersions;
            int lastNumber = versions.Count > 0 ? versions.Max(v => v.number) : 0;
            versions.Add(new AICharacterBackstoryVersion
            {
                timestamp = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture),
                number = lastNumber + 1,
                content = backstory
            });
        }

        private static ScenarioCreationData NewCreationData(string scenarioIdentifier)
        {
            return new ScenarioCreationData
            {
                scenarioIdentifier = scenarioIdentifier,
                scenarioContent = new ScenarioCreationContent
                {
                    interactables = new List<InteractableCreationData>(),
                    aiCharacters = new List<AICharacterCreationData>(),
                    spiders = new List<RelationLinkCreationData>(),
                    relations = new List<RelationCreationData>()
                }
            };
        }

        private void OnScenarioPartSaved(RequestResult result)
        {
            if (result.success)
            {
                return;
            }

            Popup popup = _menuManager.defaultPopup;
            popup.StopCoroutine(_scenarioSavingRoutine);
            _scenarioSavingRoutine = null;
            popup.OpenWithLocalizedText(_popupSaveErrorTitle, _popupSaveErrorText);
        }

        private void OnScenarioSaved(Popup popup)
        {
            popup.Close();
            _scenarioSavingRoutine = null;

            _menuManager.PreviousPage();
        }

        private async Task InitializeVoicePreviews()
        {
            AICharacterVoice[] voices = EchoCreate.ai.LoadedVoiceData;
            var client = EchoCreate.ai.ElevenLabsClient;
            var table = _voicePreviewText.TableReference;
            var entry = _voicePreviewText.TableEntryReference;

            //Do this sequentially to prevent concurrency issues with ElevenLabs
            for (int i = 0; i < voices.Length; i++)
            {
                string voiceId = voices[i].voiceIdentifier;
                var locale = LocalizationSettings.AvailableLocales.GetLocale(voices[i].language);
                string localizedContent = await LocalizationSettings.StringDatabase.GetLocalizedStringAsync(table, entry, locale).Task;
                Voice elevenLabsVoice = EchoCreate.ai.GetLoadedVoiceById(voiceId);

                var response = new RemoteAIResponse(localizedContent);
                await response.LoadAsync(client, elevenLabsVoice);

                Debug.Log($"Loaded voice preview: {voices[i].name} - ({elevenLabsVoice.Name}). Loaded: {response.IsLoaded}");
                _voicePreviews[voiceId] = response;
            }
        }

        private void ToggleNavigationButtons()
        {
            int lastPage = _pages.Length - 1;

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
