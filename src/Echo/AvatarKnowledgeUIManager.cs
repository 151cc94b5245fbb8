/*
 * Runs the knowledge page of the character wizard, where the user picks or removes one knowledge
 * file, one HTML mail template and a list of image illustrations. The browser file picker returns
 * a name and bytes to the matching On...Uploaded callback. That callback checks the extension and
 * size, then passes accepted data to the ConversationalScenarioWizard, which holds the scenario
 * content and the pending uploads. Illustrations appear as pooled AICharacterMediaEntry items in a
 * scroll list, padded with placeholder objects up to ten slots; selecting one previews its image
 * and lets its description be edited. Every delete asks for confirmation first, and media that
 * were already saved are also deleted on the server by a coroutine.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Echo.Create.UI;
using Echo.My.UI;
using Echo.Scenario;
using Echo.Shared;
using OpenUtility.DelayedExecution;
using OpenUtility.Data.Pooling;
using UnityEngine.Localization;
using UnityEngine.Networking;
using UnityEngine.UI;
using UnityEngine;

using TMPro;

namespace Echo
{
    public class AvatarKnowledgeUIManager : MonoBehaviour
    {
        [Header("Manager Components")]
        [SerializeField] private ConversationalScenarioWizard _wizard;

        [Header("File Upload")]
        [SerializeField] private GameObject _activeFile;
        [SerializeField] private GameObject _uploadFile;
        [SerializeField] private TMP_Text _activeFileName;

        [Header("Mail")]
        [SerializeField] private GameObject _mailTemplateContent;
        [SerializeField] private GameObject _activeMailTemplate;
        [SerializeField] private GameObject _uploadMailTemplate;
        [SerializeField] private TMP_Text _activeMailTemplateName;

        [Header("Media Upload")]
        [SerializeField] private ScrollRect _mediaScrollView;
        [SerializeField] private Image _mediaPreviewRenderer;
        [SerializeField] private ScriptablePool _mediaPool;
        [SerializeField] private GameObject _emptyMediaEntryPrefab;
        [SerializeField] private ToggleGroup _toggleGroup;
        [SerializeField] private AICharacterMediaPopup _mediaUploadPopup;
        [SerializeField] private GameObject _mediaPlaceholder;
        [SerializeField] private TMP_InputField _descriptionText;

        [Header("Localization")]
        [SerializeField] private LocalizedString _fileUploadErrorTitle;
        [SerializeField] private LocalizedString _incorrectUrlMessage ;
        [SerializeField] private LocalizedString _duplicateFileMessage;
        [SerializeField] private LocalizedString _incorrectFileTypeMessage;
        [SerializeField] private LocalizedString _fileSizeExceededMessage ;
        [SerializeField] private LocalizedString _deleteFileTitle;
        [SerializeField] private LocalizedString _deleteFileMessage;
        [SerializeField] private LocalizedString _deletingFileMessage;
        [SerializeField] private LocalizedString _deletedFileMessage;


        /// <summary>
        /// The illustration whose preview and description are on screen, or None when nothing is
        /// selected. OnDescriptionChanged reads its Value, and the description field only becomes
        /// visible once an entry has been previewed.
        /// </summary>
        private Optional<AICharacterMediaEntry> _selectedEntry = Optional<AICharacterMediaEntry>.None();

        /// <summary>
        /// Extensions include the leading dot because Path.GetExtension returns them that way.
        /// UploadFile strips the dots to build the picker filter, for example "c,cpp,doc,...".
        /// </summary>
        private static readonly string[] _allowedFileExtensions = new string[]{".c", ".cpp", ".doc", ".docx", ".html", ".java", ".json", ".md", ".pdf", ".php", ".pptx", ".py", ".rb", ".tex", ".txt", ".css", ".js", ".sh", ".ts"};
        private static readonly string[] _allowedImageExtensions = new string[]{".jpg", ".jpeg", ".png"};

        /// <summary>
        /// Limits are in whole mebibytes. The checks divide the byte count by 1024 twice using
        /// integer division, so an image of 25.9 MiB truncates to 25 and passes the 25 limit;
        /// rejection starts at 26 MiB.
        /// </summary>
        private const int MAX_FILE_SIZE_MB = 10;
        private const int MAX_MEDIA_SIZE_MB = 25;

        private const int MAX_EMPTY_MEDIA_ENTRIES = 10;

        /// <summary>
        /// Placeholder objects that pad the media list to ten slots. Each confirmed upload destroys
        /// the first one still left.
        /// </summary>
        private readonly List<GameObject> _emptyMediaEntries = new(MAX_EMPTY_MEDIA_ENTRIES);
        
        /// <summary>
        /// Bytes of the image waiting for confirmation in the upload popup. OnMediaUploaded sets
        /// them and AddMediaBrowserEntryFromUpload hands them to the wizard.
        /// </summary>
        private byte[] _openedMediaFileBytes;

        private CreateMenuManager _menuManager;

        private void Awake()
        {
            _menuManager = GetComponentInParent<CreateMenuManager>();
            // Pooled entries are parented to the scroll content so they appear inside the list.
            _mediaPool.SetParent(_mediaScrollView.content);
        }

        private void OnEnable()
        {
            // The page is rebuilt each time it is shown; OnDisable empties the list so entries do
            // not pile up across visits.
            InitializeFromWizardMode();
            _descriptionText.onValueChanged.AddListener(OnDescriptionChanged);
        }

        private void OnDisable()
        {
            // Both the placeholders and the pooled entries are removed, so the next OnEnable
            // starts from an empty list.
            DestroyEmptyMediaEntries();
            ReleaseMediaPoolReferences();

            _descriptionText.onValueChanged.RemoveListener(OnDescriptionChanged);
            _selectedEntry = Optional<AICharacterMediaEntry>.None();
        }

        private void ReleaseMediaPoolReferences()
        {
            IList<PoolGameObject> references = _mediaPool.References.GetValue();

            // Iterates from the end, which keeps the remaining indices valid if Release removes
            // the item from this list.
            for (int i = references.Count - 1; i >= 0; i--)
                references[i].Release();
        }

        private void InitializeFromWizardMode()
        {
            // Modes other than CREATE and EDIT leave the page unchanged.
            switch (_wizard.GetWizardModeForPage(gameObject))
            {
                case ScenarioWizardMode.CREATE:
                    InitializeForCreateMode();
                    break;
                case ScenarioWizardMode.EDIT:
                    InitializeForEditMode();
                    break;
            }
        }

        private void InitializeForCreateMode()
        {
            _mediaPlaceholder.SetActive(true);
            _mediaPreviewRenderer.gameObject.SetActive(false);
            _descriptionText.gameObject.SetActive(false);
            
            SetFileDisplayState(false);
            SetMailTemplateDisplayState(false);

            // A new scenario has no media yet, so the list holds placeholders only.
            SetMediaDisplayStateForCreateMode();
        }

        private void InitializeForEditMode()
        {
            _mediaPlaceholder.SetActive(true);
            _mediaPreviewRenderer.gameObject.SetActive(false);
            _descriptionText.gameObject.SetActive(false);

            // Edit mode restores the file, the mail template and the media list from what the
            // wizard already holds.
            InitializeFileActiveStateForEditMode();
            InitializeMailTemplateActiveStateForEditMode();
            InitializeMediaDisplayStateForEditMode();
        }

        /// <summary>
        /// Calls the js file uploader indicating it's an image type and calls 
        /// OnMediaUploaded when the file has been uploaded and converted into bytes
        /// </summary>
        public void UploadMedia()
        {
            _mediaPreviewRenderer.gameObject.SetActive(false);

            // Pairs of a label and a comma-separated extension list for the browser picker.
            // Because "All files" can return any file, OnMediaUploaded checks the extension again.
            string[] validTypes = new string[]
            {
                "Image files",
                "png,jpg,jpeg",
                "All files",
                "*"
            };
            WebGLFileUploader.SelectFile(OnMediaUploaded, validTypes);
        }

        private void OnMediaUploaded(string fileName, byte[] fileBytes)
        {
            // Null or empty data is ignored without an error message.
            if (fileBytes == null || fileBytes.Length == 0)
                return;

            string extension = Path.GetExtension(fileName);
            // The comparison ignores case, so "Photo.PNG" is accepted.
            if (!_allowedImageExtensions.Contains(extension, StringComparer.OrdinalIgnoreCase))
            {
                _mediaUploadPopup.OpenFromError(_incorrectFileTypeMessage);
                return;
            }

            // Names must be unique across pending uploads and saved illustrations. Saved ones are
            // matched by the last segment of their URL, so ".../media/cat.png" clashes with an
            // upload named "cat.png".
            if (_wizard.MediaToUpload.HasValue)
            {
                bool mediaNameAlreadyExists = _wizard.MediaToUpload.Value.files.Any(f => f.fileName == fileName);
                if (mediaNameAlreadyExists)
                {
                    _mediaUploadPopup.OpenFromError(_duplicateFileMessage);
                    return;
                }
            }

            if (_wizard.CharacterContent.presentation.illustrations != null)
            {
                bool fileAlreadyExistsInScenario =
                    _wizard.CharacterContent.presentation.illustrations.Any(
                        i => i.url != null && Path.GetFileName(i.url) == fileName);
                if (fileAlreadyExistsInScenario)
                {
                    _mediaUploadPopup.OpenFromError(_duplicateFileMessage);
                    return;
                }
            }

            // A file of 27,262,975 bytes gives 26623 after the first division and 25 after the
            // second, so it passes.
            long fileSizeInBytes = fileBytes.Length;
            long fileSizeInMB = fileSizeInBytes / 1024 / 1024;
            if (fileSizeInMB > MAX_MEDIA_SIZE_MB)
            {
                _mediaUploadPopup.OpenFromError(_fileSizeExceededMessage);
                return;
            }

            // Decoding also rejects files that have an allowed extension but whose content is not
            // a readable image.
            Texture2D tex = TextureUtility.BytesToTexture(fileBytes);
            if (tex == null)
            {
                Debug.LogWarning("Failed to convert downloaded data to texture for file: " + fileName);
                _mediaUploadPopup.OpenFromError(_incorrectFileTypeMessage);
                return;
            }
                
            // No entry is created until the user confirms the popup; the bytes are kept until
            // then.
            _mediaUploadPopup.OpenFromSuccess(fileName, tex);
            _mediaUploadPopup.onButtonConfirm += AddMediaBrowserEntryFromUpload;
            _openedMediaFileBytes = fileBytes;
        }

        /// <summary>
        /// Runs when the upload popup is confirmed. It shows the new image, puts a pooled entry at
        /// the top of the list, drops one placeholder to keep the list length, and registers the
        /// illustration with the wizard. The illustration's URL is null, which is how
        /// DeleteMediaFile tells an unsaved illustration from a stored one.
        /// </summary>
        private void AddMediaBrowserEntryFromUpload()
        {
            // Set cached sprite as preview
            Sprite spriteToPreview = _mediaUploadPopup.MediaSprite;
            _mediaPreviewRenderer.sprite = spriteToPreview;
            _mediaPreviewRenderer.gameObject.SetActive(true);
            _mediaPlaceholder.SetActive(false);

            Component poolComponent = _mediaPool.Get();
            poolComponent.transform.SetAsFirstSibling();
            TrimEmptyMediaEntriesIfNecessary();

            string newTitle = _mediaUploadPopup.MediaTitle;
            string newDescription = _mediaUploadPopup.MediaDescription;
            AICharacterMediaEntry entry = poolComponent.GetComponent<AICharacterMediaEntry>();
            AICharacterIllustration newIllustration = new(newTitle, null, newDescription);
            entry.SetEntryData(newIllustration, spriteToPreview, _toggleGroup);

            if (_selectedEntry.HasValue)
            {
                entry.toggle.isOn = false;
            }
                
            // Turning this toggle on makes the new entry the active toggle in the group.
            entry.toggle.isOn = true;

            string fileNameOpenedWith = _mediaUploadPopup.MediaNameOpenedWith;
            // The original file name goes to the wizard along with the bytes, while the
            // illustration carries the title the user entered in the popup.
            _wizard.AddCharacterIllustration(fileNameOpenedWith, _openedMediaFileBytes, newIllustration);
            _wizard.ValidateSavingAvailability();
        }
                
        /// <summary>
        /// Destroys the first remaining placeholder, and does nothing once all of them are gone.
        /// </summary>
        private void TrimEmptyMediaEntriesIfNecessary()
        {
            if (_emptyMediaEntries.Count == 0)
                return;

            Destroy(_emptyMediaEntries[0]);
            _emptyMediaEntries.RemoveAt(0);
        }

		/// <summary>
		/// Calls the js file uploader and calls uploads on the handler.
		/// Checks for any issues with file type or file length before starting the upload process.
		/// </summary>
		public void UploadFile()
        {
           _activeFile.SetActive(false);

            // Builds the picker filter from the allowed list, with the dots removed.
            string extensions = string.Join(",", _allowedFileExtensions.Select(e => e.TrimStart('.')));
            string[] validTypes = new string[]
            {
                "Document files", extensions,
                "All files", "*"
            };
            WebGLFileUploader.SelectFile(OnFileUploaded, validTypes);
        }

        private void OnFileUploaded(string fileName, byte[] fileBytes)
        {
            if (fileBytes == null || fileBytes.Length == 0)
                return;
            string extension = Path.GetExtension(fileName);
            // Unlike the image check, this comparison is case-sensitive, so "notes.TXT" is
            // rejected.
            if (!_allowedFileExtensions.Contains(extension))
            {
                _menuManager.defaultPopup.OpenWithLocalizedText(_fileUploadErrorTitle, _incorrectFileTypeMessage);
                return;
            }

            long fileSizeInBytes = fileBytes.Length;
            long fileSizeInMB = fileSizeInBytes / 1024 / 1024;
            if (fileSizeInMB > MAX_FILE_SIZE_MB)
            {
                _menuManager.defaultPopup.OpenWithLocalizedText(_fileUploadErrorTitle, _fileSizeExceededMessage);
                return;
            }

            // The file reaches the wizard only after both checks pass; the page then shows its
            // name as the active file.
            _wizard.UploadFile(fileName, fileBytes);
            
            _activeFileName.text = fileName;
            SetFileDisplayState(true);
        }

		/// <summary>
		/// Opens the Validation Panel with options to cancel or delete the uploaded file.
		/// If the delete button is clicked, the current file name is removed in the UI and
		/// then attached AI files that are not currently able to be used are removed.
		/// </summary>
		public void DeleteFile()
        {
            _menuManager.defaultPopup.OpenWithLocalizedText(_deleteFileTitle, _deleteFileMessage, true);
            
            // The delete only runs from this confirm handler. The UI is cleared first, then the
            // popup shows progress while the wizard's routine runs, and on completion it shows a
            // deleted message and re-checks whether saving is allowed.
            _menuManager.defaultPopup.onButtonConfirm += () =>
            {
                _activeFileName.text = string.Empty;
                SetFileDisplayState(false);
                
                IEnumerator routine = _wizard.DeleteFileRoutine();
                _menuManager.defaultPopup.OpenForRoutineLocalized(_deleteFileTitle, _deletingFileMessage, routine, popup =>
                {
                    popup.OpenWithLocalizedText(_deleteFileTitle, _deletedFileMessage);
                    _wizard.ValidateSavingAvailability();
                });
            };
        }

        /// <summary>
        /// Call the js file uploader and calls uploads on the handler.
        /// Checks for any issues with file type or file length before starting the upload process.
        /// </summary>
        public void UploadEmailTemplate()
        {
            _activeMailTemplate.SetActive(false);

            string[] validTypes = new string[]
            {
                "HTML files",
                "html",
            };
            // Only html is offered in the picker.
            WebGLFileUploader.SelectFile(OnEmailTemplateUploaded, validTypes);
        }

        private void OnEmailTemplateUploaded(string fileName, byte[] fileBytes)
        {
            if (fileBytes == null || fileBytes.Length == 0)
                return;
            
            string extension = Path.GetExtension(fileName);
            // This is an exact match, so ".htm" and ".HTML" are refused.
            if (extension != ".html")
            {
                _menuManager.defaultPopup.OpenWithLocalizedText(_fileUploadErrorTitle, _incorrectFileTypeMessage);
                return;
            }

            long fileSizeInBytes = fileBytes.Length;
            long fileSizeInMB = fileSizeInBytes / 1024 / 1024;
            if (fileSizeInMB > MAX_FILE_SIZE_MB)
            {
                _menuManager.defaultPopup.OpenWithLocalizedText(_fileUploadErrorTitle, _fileSizeExceededMessage);
                return;
            }

            // The template goes to the wizard only after both checks pass, and its name is then
            // shown as the active template.
            _wizard.UploadEmailTemplate(fileName, fileBytes);

            _activeMailTemplateName.text = fileName;
            SetMailTemplateDisplayState(true);
        }

        /// <summary>
		/// Opens the Validation Panel with options to cancel or delete the email template.
		/// If the delete button is clicked, the current file name is removed in the UI and
		/// then attached AI files that are not currently able to be used are removed.
		/// </summary>
		public void DeleteEmailTemplate()
        {
            _menuManager.defaultPopup.OpenWithLocalizedText(_deleteFileTitle, _deleteFileMessage, true);
            // The confirm handler clears the template UI first, then runs the wizard's delete
            // routine behind a progress popup.
            _menuManager.defaultPopup.onButtonConfirm += () =>
            {
                _activeMailTemplateName.text = string.Empty;
                SetMailTemplateDisplayState(false);
                
                IEnumerator routine = _wizard.DeleteMailTemplateRoutine();
                _menuManager.defaultPopup.OpenForRoutineLocalized(_deleteFileTitle, _deletingFileMessage, routine, popup =>
                {
                    popup.OpenWithLocalizedText(_deleteFileTitle, _deletedFileMessage);
                });
            };
        }
        
        private void SetFileDisplayState(bool active)
        {
            _activeFile.SetActive(active);
            _uploadFile.SetActive(!active);
        }

        private void SetMailTemplateDisplayState(bool active)
        {
            AICharacterContent content = _wizard.CharacterContent;
            // The whole mail section is visible only while mail is enabled in the character
            // content. The flag passed in only chooses between the active view and the upload view
            // inside it.
            _mailTemplateContent.SetActive(content.mail.enabled);
                
            _activeMailTemplate.SetActive(active);
            _uploadMailTemplate.SetActive(!active);
        }
        
        private void InitializeFileActiveStateForEditMode()
        {
            // A non-empty FileToDisplay means the scenario already has a file, so the file is
            // shown as active with its name.
            string displayFile = _wizard.FileToDisplay;
            if (!string.IsNullOrEmpty(displayFile))
            {
                SetFileDisplayState(true);
                _activeFileName.text = displayFile;
                return;
            }
            
            SetFileDisplayState(false);
        }

        private void InitializeMailTemplateActiveStateForEditMode()
        {
            // Same as the file case: a non-empty name shows the template as active.
            string mailTemplateToDisplay = _wizard.MailTemplateToDisplay;
            if (!string.IsNullOrEmpty(mailTemplateToDisplay))
            {
                SetMailTemplateDisplayState(true);
                _activeMailTemplateName.text = mailTemplateToDisplay;
                return;
            }
            
            SetMailTemplateDisplayState(false);
        }

        /// <summary>
        /// All ten placeholders are created, and each is styled by its position in the list.
        /// </summary>
        private void SetMediaDisplayStateForCreateMode()
        {
            // Emulate 10 empty entries
            for (int i = 0; i < MAX_EMPTY_MEDIA_ENTRIES; ++i)
            {
                GameObject emptyEntryGO = Instantiate(_emptyMediaEntryPrefab, _mediaScrollView.content);
                emptyEntryGO.GetComponent<EmptyMediaBrowserEntry>().SetStyleFromListIndex(0, i);
                _emptyMediaEntries.Add(emptyEntryGO);
            }
        }

        private void InitializeMediaDisplayStateForEditMode()
        {
            var illustrations = _wizard.CharacterContent.presentation.illustrations;
            if (illustrations != null)
            {
                for (int i = 0; i < illustrations.Count; i++)
                {
                    AICharacterIllustration illustration = illustrations[i];
                    AddMediaBrowserEntryFromInitialize(illustration);
                }
            }

            // Pending uploads are held by the wizard but not yet saved, and they are added after
            // the saved illustrations. Because each entry is moved to the top with
            // SetAsFirstSibling, the last one added appears first.
            AICharacterIllustration[] mediaToUpload = _wizard.MediaToUpload?.files.Select(f => f.meta).ToArray();
            if (mediaToUpload != null)
            {
                for (int i = 0; i < mediaToUpload.Length; i++)
                {
                    AICharacterIllustration illustration = mediaToUpload[i];
                    AddMediaBrowserEntryFromInitialize(illustration);
                }
            }
                
            int uploadedMediaCount = illustrations?.Count ?? 0;
            int mediaToUploadCount = mediaToUpload?.Length ?? 0;
            
            // Placeholders fill only the slots left over after the real entries. For example, 3
            // saved plus 2 pending creates placeholders for indices 5 to 9, and 10 or more real
            // entries create none.
            for (var i = uploadedMediaCount + mediaToUploadCount; i < MAX_EMPTY_MEDIA_ENTRIES; i++)
            {
                // Emulate 10 empty entries
                GameObject emptyEntryGO = Instantiate(_emptyMediaEntryPrefab, _mediaScrollView.content);
                emptyEntryGO.GetComponent<EmptyMediaBrowserEntry>().SetStyleFromListIndex(0, i);
                _emptyMediaEntries.Add(emptyEntryGO);
            }
        }

        /// <summary>
        /// Sets entry data from initialize to media browser entry
        /// </summary>
        /// <param name="illustration">The data from the AICharacterContent.presentation.illustrations</param>
        private void AddMediaBrowserEntryFromInitialize(AICharacterIllustration illustration)
        {
            Component poolComponent = _mediaPool.Get();
            poolComponent.transform.SetAsFirstSibling();
            AICharacterMediaEntry entry = poolComponent.GetComponent<AICharacterMediaEntry>();
            entry.SetEntryData(illustration, null, _toggleGroup);
        }

        private void DestroyEmptyMediaEntries()
        {
            foreach (GameObject emptyEntryGO in _emptyMediaEntries)
            {
                Destroy(emptyEntryGO);
            }
            _emptyMediaEntries.Clear();
        }

        private void OnDescriptionChanged(string newDescription)
        {
            // The entry's data is read, its description changed and the value written back with
            // UpdateData. The updated value is also sent to the wizard, and saving availability is
            // re-checked.
            AICharacterIllustration cachedData = _selectedEntry.Value.Data;
            cachedData.description = newDescription;
            _selectedEntry.Value.UpdateData(cachedData);
            
            _wizard.UpdateCharacterIllustration(cachedData);
            _wizard.ValidateSavingAvailability();
        }

        /// <summary>
        /// Shows the chosen entry's image using the first source that applies: a sprite the entry
        /// already holds, a download from the entry's saved URL, or the bytes of a pending upload
        /// with the same title. Choosing the entry that is already selected does nothing.
        /// </summary>
        public void SelectMediaFile(AICharacterMediaEntry entry)
        {
            if (_selectedEntry.HasValue && _selectedEntry.Value == entry)
                return;
            _selectedEntry = entry;

            if (entry.MediaSprite.TryGetValue(out Sprite sprite))
            {
                PreviewSprite(sprite);
                return;
            }

            // Saved media are downloaded with the current user's blob storage SAS token appended
            // to the URL. The placeholder's animation plays as a loading indicator while the
            // request runs.
            if (!string.IsNullOrEmpty(entry.Data.url))
            {
                // Load from urls for media already saved previously
                Animation loadingAnimation = _mediaPlaceholder.GetComponent<Animation>();
                loadingAnimation.gameObject.SetActive(true);
                loadingAnimation.Rewind();
                loadingAnimation.Play();
                
                UserInOrganization authUser = EchoCreate.authentication.currentUser;
                string fullUrl = $"{entry.Data.url}{authUser.blob_storage_sas_token}";
                UnityWebRequest request = UnityWebRequestTexture.GetTexture(fullUrl);
                WaitFor.WebRequest(request, OnMediaReceived);
                return;

                // On success the texture becomes a sprite that is stored on the entry, so later
                // selections take the cached-sprite path. On failure only a warning is logged and
                // nothing is previewed.
                void OnMediaReceived(UnityWebRequest finishedRequest)
                {
                    if (finishedRequest.result != UnityWebRequest.Result.Success)
                    {
                        Debug.LogWarning($"Failed to download media from url {entry.Data.url} with error: {request.error}");
                        return;
                    }

                    Texture2D texture = DownloadHandlerTexture.GetContent(request);
                    Sprite spriteToPreview = TextureUtility.TextureToSprite(texture);
                    Animation placeholderAnimation = _mediaPlaceholder.GetComponent<Animation>();
                    placeholderAnimation.Stop();
                    placeholderAnimation.gameObject.SetActive(false);
                    entry.SetSprite(spriteToPreview);
                    PreviewSprite(spriteToPreview);
                    request.Dispose();
                }
            }

            // Ai character media loaded from open file
            List<ConversationalScenarioWizard.AssistantMediaInfo.MediaData> previewedMedia =
                _wizard.MediaToUpload?.files;
            if (previewedMedia == null)
            {
                Debug.LogError($"Can't find media for entry with title {entry.Data.title}");
                return;
            }
                
            // A result with an empty fileName is treated as no match.
            var match = previewedMedia.FirstOrDefault(m => m.meta.title == entry.Data.title);
            if (string.IsNullOrEmpty(match.fileName))
            {
                Debug.LogError($"Can't find media for entry with title {entry.Data.title}");
                return;
            }
            
            // The image is decoded once here and then cached on the entry.
            Texture2D uploadedImage = TextureUtility.BytesToTexture(match.fileBytes, match.meta.title);
            Sprite cachedSprite = TextureUtility.TextureToSprite(uploadedImage);
            entry.SetSprite(cachedSprite);
            PreviewSprite(cachedSprite);

            // Used by all three sources. SetTextWithoutNotify fills the description field without
            // triggering OnDescriptionChanged.
            void PreviewSprite(Sprite spriteToPreview)
            {
                _mediaPreviewRenderer.sprite = spriteToPreview;
                _mediaPreviewRenderer.gameObject.SetActive(true);
                _descriptionText.gameObject.SetActive(true);
                _descriptionText.SetTextWithoutNotify(entry.Data.description);
                _mediaPlaceholder.SetActive(false);
            }
        }

        /// <summary>
        /// Deselects the current selected media
        /// </summary>
        public void DeselectMediaFile()
        {
            // Returns the preview area to its empty state: placeholder shown, preview and
            // description hidden.
            _selectedEntry = Optional<AICharacterMediaEntry>.None();
            _mediaPlaceholder.SetActive(true);
            _mediaPreviewRenderer.gameObject.SetActive(false);
            _descriptionText.gameObject.SetActive(false);
        }
        
        /// <summary>
        /// After confirmation, an illustration from this session is removed locally at once; a
        /// saved one is removed only through DeleteMediaFileRoutine.
        /// </summary>
        public void DeleteMediaFile(AICharacterMediaEntry mediaBrowserEntry)
        {
            _menuManager.defaultPopup.OpenWithLocalizedText(_deleteFileTitle, _deleteFileMessage, true);

            _menuManager.defaultPopup.onButtonConfirm += () =>
            {
                AICharacterIllustration illustrationToRemove = mediaBrowserEntry.Data;

                if (illustrationToRemove.url == null)
                {
                    // This means this file was created in the current session, so we don't need to delete anything Azure side
                    _wizard.RemoveAICharacterIllustration(illustrationToRemove);
                    mediaBrowserEntry.gameObject.Release();
                    return;
                }

                // Removes the file from the AI
                IEnumerator routine = DeleteMediaFileRoutine(mediaBrowserEntry);
                _menuManager.defaultPopup.OpenForRoutineLocalized(_deleteFileTitle, _deletingFileMessage, routine, popup =>
                {
                    popup.OpenWithLocalizedText(_deleteFileTitle, _deletedFileMessage);
                    _wizard.ValidateSavingAvailability();
                });
            };
        }
        
        /// <summary>
        /// Uses a web request to call the delete media function on the Echo API.
        /// Calls delete and logs result.
        /// </summary>
        /// <param name="mediaBrowserEntry">The media entry to delete.</param>
        private IEnumerator DeleteMediaFileRoutine(AICharacterMediaEntry mediaBrowserEntry)
        {
            // The blob to delete is named by the file-name part of the stored URL. The request
            // carries the assistant identifier of the scenario's first AI character.
            AICharacterIllustration data = mediaBrowserEntry.Data;
            UserInOrganization user = EchoCreate.authentication.currentUser;
            string mediaFilename = Path.GetFileName(data.url);
            var additionalFormFields = new (string Key, object Value)[]
            {
                ("assistant_id", _wizard.ScenarioData.scenarioContent.aiCharacters[0].assistantIdentifier)
            };
            UnityWebRequest request = AzureWebRequest.DeleteBlobFile(user, mediaFilename, additionalFormFields);
            yield return request.SendWebRequest();

            // The illustration and its entry are removed only after the server reports success; on
            // failure both stay and a warning is logged.
            if (request.result != UnityWebRequest.Result.Success)
                Debug.LogWarning($"Failed to delete media from url {data.url} with error: {request.error}");
            else
            {
                _wizard.RemoveAICharacterIllustration(mediaBrowserEntry.Data);
                mediaBrowserEntry.gameObject.Release();
                Debug.Log("Successfully deleted media file from blob storage and removed entry from UI");
            }
            // The request is disposed in both branches.
            request.Dispose();
        }
    }
}
