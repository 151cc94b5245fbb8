using System.Collections;
using System.Text;
using Echo.Networking;
using Echo.Platform.Systems;
using OpenUtility.Data.Addressable;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Localization;
using UnityEngine.UI;
using OpenUtility.Data;

namespace Echo {
    public class ExploreUserContentUIManager : MonoBehaviour {
        [Header("Content Status")]
        [SerializeField] private TMP_Text contentLoadStatusText;
        [SerializeField] private LocalizedString contentStatusChecking;
        [SerializeField] private LocalizedString contentStatusUpdateFound;
        [SerializeField] private LocalizedString contentStatusMissingData;
        [SerializeField] private LocalizedString contentStatusLoadFail;
        [SerializeField] private LocalizedString contentStatusUpdateComplete;
        [SerializeField] private LocalizedString contentStatusUpdateDownloading;
        [SerializeField] private LocalizedString contentStatusUpdateProcessing;

        [Header("Content Popup")]
        [SerializeField] private LocalizedString contentPopupUpdateTitle;
        [SerializeField] private LocalizedString contentPopupUpdateTextThereIs;
        [SerializeField] private LocalizedString contentPopupUpdateTextMandatory;
        [SerializeField] private LocalizedString contentPopupUpdateTextFilesize;
        [SerializeField] private LocalizedString contentPopupUpdateTextAvailable;
        [SerializeField] private LocalizedString contentPopupUpdateTextConfirmation;
        [SerializeField] private LocalizedString contentPopupCacheTitle;
        [SerializeField] private LocalizedString contentPopupCacheText;
        [SerializeField] private LocalizedString contentPopupErrorTitle;
        [SerializeField] private LocalizedString contentPopupErrorText;

        [Header("General Localization")]
        [SerializeField] private LocalizedStringTable _stringTable;

        [Header("Content Load Objects")]
        [SerializeField] private GameObject contentLoadStatusBar;
        [SerializeField] private Image contentLoadStatusBarProgress;
        [SerializeField] private TMP_Text contentLoadStatusBarText;

        [Header("VR Components")]
        [SerializeField] private GameObject contentLoadStatusVRPopupWindow;
        [SerializeField] private TMP_Text contentLoadStatusVRPopupText;
        [SerializeField] private Button contentLoadStatusVRButtonConfirm;
        [SerializeField] private Button contentLoadStatusVRButtonCancel;

        [Header("Content Load Events")]
        public UnityEvent onContentLoadSuccess;
        public UnityEvent onContentLoadFail;

        [Header("References")]
        [SerializeField] private ExploreMenuManager _menuManager;

        private ConnectionSystem _connectionSystem;
        private ContentSystem _contentSystem;
        private AddressableContentSystem _addressableContent;
        private AuthenticationSystem _authentication;

        #region Unity Events

        private void Awake() {
            _connectionSystem = EchoApp.GetSharedSystem<ConnectionSystem>(false);
            _contentSystem = EchoApp.GetSharedSystem<ContentSystem>(false);
            _addressableContent = EchoApp.GetSharedSystem<AddressableContentSystem>(false);
            _authentication = EchoApp.GetSharedSystem<AuthenticationSystem>(false);
        }

        private void OnEnable() {
            contentLoadStatusText.SetLocalizedString(contentStatusChecking);
            contentLoadStatusBar.SetActive(false);
        }

        #endregion

        #region Content Loading

        /// <summary>
        /// Loads the user's content.
        /// <br/>
        /// If the user has a connection, the content will be downloaded from the internet and stored to memory. If
        /// the user does not have a connection, the content will be loaded from the cache.
        /// </summary>
        public void LoadContent() {
            if (!_authentication.HasAuthenticatedUser) {
                Debug.LogWarning("Can't load content. User not authenticated");
                onContentLoadFail?.Invoke();
                return;
            }

            Debug.Log("Loading content...");
            contentLoadStatusBar.SetActive(true);

            UserInOrganization currentUser = _authentication.currentUser;
            ContentLoadOperation operation = _connectionSystem.HasConnection ?
                _contentSystem.DownloadOrganisationData(currentUser) :
                _contentSystem.LoadOrganisationData(currentUser);

            SubscribeDefaultOperationEvents(operation);
            operation.Finished += OnOrganisationDataDownloadFinished;
            operation.Localize(_stringTable);
            operation.Start();
        }

        /// <summary>
        /// Triggered when the download for the user's organisation finished.
        /// <br/>
        /// Proceeds to load the user's content (downloading from the internet if the user has a connection, otherwise
        /// loading from cache).
        /// </summary>
        private void OnOrganisationDataDownloadFinished() {
            if (!EchoExplore.authentication.HasAuthenticatedUser) {
                return;
            }

            Debug.Log("Organisation data loaded. Checking for addressable content...");

            UserInOrganization currentUser = _authentication.currentUser;

            // We have a connection, try to update available addressable content
            if (_connectionSystem.HasConnection) {
                bool catalogLoaded = AddressableContent.IsContentCatalogLoaded(AddressableContentSystem.GetDefaultCatalogPath(currentUser));
                if (catalogLoaded) {
                    Debug.Log("Content catalog already loaded. Checking for updates...");
                    // Catalog already downloaded => Check for updated catalogs
                    AddressableContentManager.GetUpdatedCatalogs(OnUpdatedCatalogRetrievalFinished);
                } else {
                    Debug.Log("Content catalog not loaded. Downloading content catalog...");
                    // Catalog not downloaded => download it first
                    _addressableContent.DownloadContentCatalog(currentUser, OnAddressableContentCatalogDownloaded);
                }
            }
            // We don't have a connection, simply load previously downloaded content
            else {
                Debug.Log("No connection. Loading addressable content catalog...");
                _addressableContent.LoadContentCatalog(currentUser, OnAddressableContentCatalogLoaded);
            }
        }

        /// <summary>
        /// Triggered when the content catalog for the user's organisation has finished downloading.
        /// </summary>
        private void OnAddressableContentCatalogDownloaded(OpenUtility.Data.RequestResult result) {
            if (result.success) {
                Debug.Log("Downloaded content catalog. Checking addressable content update...");
                AddressableContentManager.GetDownloadSize(OnAddressableContentDownloadSizeReceived);
            } else {
                Debug.LogError($"Failed to download content catalog: {result.error}");
                OnContentUpdateFailed(result.error);
            }
        }

        /// <summary>
        /// Triggered when the local content catalog for the user's organisation has finished loading.
        /// </summary>
        private void OnAddressableContentCatalogLoaded(OpenUtility.Data.RequestResult result) {
            if (result.success) {
                Debug.Log("Loaded content catalog. Loading addressable content...");
                // Lastly, proceed to load content
                LoadAddressableContent();
            } else {
                Debug.LogError($"Failed to load content catalog: {result.error}");
                OnContentUpdateFailed(result.error);
            }
        }

        /// <summary>
        /// Triggered when the requested download size is returned from the user's downloaded content catalog.
        /// </summary>
        private void OnAddressableContentDownloadSizeReceived(OpenUtility.Data.DataRequestResult<long?> result) {
            if (!result.success) {
                Debug.LogError($"Failed to receive download size: {result.error}");
                OnContentUpdateFailed(result.error);
                return;
            }

            long? downloadSize = result.data;
            if (downloadSize != null) {
                Debug.Log($"Available content to download found (Byte Size: {downloadSize.Value}). Prompting user...");
                StartCoroutine(DisplayAddressableContentUpdateRoutine(downloadSize.Value));
            } else {
                Debug.Log("No content to download. Loading addressable content...");
                // No download available => proceed to load content
                LoadAddressableContent();
            }
        }

        /// <summary>
        /// Triggered when the request for a list of updated catalogs has finished.
        /// </summary>
        private void OnUpdatedCatalogRetrievalFinished(OpenUtility.Data.DataRequestResult<string[]> result) {
            if (!result.success) {
                Debug.LogError($"Failed to receive updated catalogs: {result.error}");
                OnContentUpdateFailed(result.error);
                return;
            }

            string[] updatedCatalogs = result.data;
            if (updatedCatalogs.Length == 0) {
                Debug.Log($"No updated catalogs found. Checking addressable content update...");
                // No catalogs to update => check the download size with the current catalog
                AddressableContentManager.GetDownloadSize(OnAddressableContentDownloadSizeReceived);
            } else {
                Debug.Log($"Found {updatedCatalogs.Length} updated catalogs. Downloading updated catalogs...");
                AddressableContentManager.DownloadUpdatedCatalogs(updatedCatalogs, OnUpdatedCatalogDownloadFinished);
            }
        }

        /// <summary>
        /// Triggered when the download for updated addressable content catalogs is finished.
        /// </summary>
        private void OnUpdatedCatalogDownloadFinished(OpenUtility.Data.RequestResult result) {
            if (result.success) {
                Debug.Log($"Downloaded updated catalogs. Checking addressable content update...");
                // All updated catalogs downloaded => query the download size with the updated catalog
                // and see if we have to actually download new content or not.
                AddressableContentManager.GetDownloadSize(OnAddressableContentDownloadSizeReceived);
            } else {
                Debug.LogError($"Failed to download updated catalogs: {result.error}");
                OnContentUpdateFailed(result.error);
            }
        }

        /// <summary>
        /// Triggered when accepting the popup to download the latest content.
        /// </summary>
        private void OnAddressableContentUpdateAccepted() {
            Debug.Log("Accepted content update. Downloading addressable content...");

            // Disable VR popup (if present)
            if (EchoExplore.CurrentExploreMode == ExploreMode.VR) {
                contentLoadStatusVRPopupWindow.SetActive(false);
                contentLoadStatusVRButtonConfirm.gameObject.SetActive(false);
                contentLoadStatusVRButtonConfirm.onClick.RemoveListener(OnAddressableContentUpdateAccepted);
            }

            DownloadAddressableContent();
        }

        /// <summary>
        /// Triggered when declining the popup to download the latest content.<br/>
        /// If no cache exists, fails immediately. Otherwise, loads content from cache.
        /// </summary>
        private void OnAddressableContentUpdateDeclined() {
            Debug.Log("Declined content update. Checking cache...");

            // Disable VR popup (if present)
            if (EchoExplore.CurrentExploreMode == ExploreMode.VR) {
                contentLoadStatusVRPopupWindow.SetActive(false);
                contentLoadStatusVRButtonConfirm.gameObject.SetActive(false);
                contentLoadStatusVRButtonConfirm.onClick.RemoveListener(OnAddressableContentUpdateAccepted);

                contentLoadStatusVRButtonCancel.gameObject.SetActive(false);
                contentLoadStatusVRButtonCancel.onClick.RemoveListener(OnAddressableContentUpdateDeclined);
            }

            if (AddressableContent.CacheExists()) {
                Debug.Log("Cache found. Loading addressable content...");
                LoadAddressableContent();
            } else {
                Debug.Log("No cache found. Failing content load...");
                // No cache to fall back to => fail
                EchoApp.ClearRuntimeCache();
                contentLoadStatusBar.SetActive(false);
                contentLoadStatusText.SetLocalizedString(contentStatusLoadFail);
                onContentLoadFail?.Invoke();
            }
        }

        /// <summary>
        /// Loads addressable content from the internet.
        /// </summary>
        private void DownloadAddressableContent() {
            contentLoadStatusBar.SetActive(true);

            UserInOrganization currentUser = _authentication.currentUser;
            ContentLoadOperation operation = _contentSystem.DownloadAddressableContent(currentUser);

            SubscribeDefaultOperationEvents(operation);
            operation.Finished += OnAddressableContentLoadFinished;
            operation.Localize(_stringTable);
            operation.Start();
        }

        /// <summary>
        /// Loads addressable content from the local cache.
        /// </summary>
        private void LoadAddressableContent() {
            contentLoadStatusBar.SetActive(true);

            UserInOrganization currentUser = _authentication.currentUser;
            ContentLoadOperation operation = _contentSystem.LoadAddressableContent(currentUser);

            SubscribeDefaultOperationEvents(operation);
            operation.Finished += OnAddressableContentLoadFinished;
            operation.Localize(_stringTable);
            operation.Start();
        }

        /// <summary>
        /// Triggered when the user has finished loading content (either from the internet or from the local cache).
        /// </summary>
        private void OnAddressableContentLoadFinished() {
            contentLoadStatusBar.SetActive(false);
            contentLoadStatusText.SetLocalizedString(contentStatusUpdateComplete);
            onContentLoadSuccess?.Invoke();
        }

        private void OnContentDownloadOperationStatusChanged(string newStatus) {
            contentLoadStatusBarText.text = newStatus;
        }

        private void OnContentDownloadPercentageChanged(float newPercentage) {
            contentLoadStatusBarProgress.fillAmount = newPercentage;
        }

        private void OnContentDownloadOperationChanged(string newOperation) {
            contentLoadStatusText.text = newOperation;
        }

        /// <summary>
        /// Triggered when the user fails to update and/or load their content.
        /// </summary>
        /// <param name="reason">The reason for the failure.</param>
        private void OnContentUpdateFailed(string reason) {
            EchoApp.ClearRuntimeCache();

            if (EchoExplore.CurrentExploreMode == ExploreMode.VR) {
                DisplayVRFeedback();
            } else {
                DisplayDesktopFeedback();
            }

            return;

            void DisplayDesktopFeedback() {
                contentLoadStatusBar.SetActive(false);
                contentLoadStatusText.SetLocalizedString(contentStatusLoadFail);
                _menuManager.defaultPopup.OpenWithLocalizedText(contentPopupErrorTitle, contentPopupErrorText, false);
                _menuManager.defaultPopup.onButtonConfirm += OnContentPopupErrorConfirmed;
            }

            void DisplayVRFeedback() {
                contentLoadStatusVRPopupWindow.SetActive(true);
                contentLoadStatusVRPopupText.SetLocalizedString(contentStatusLoadFail);

                contentLoadStatusVRButtonConfirm.gameObject.SetActive(true);
                contentLoadStatusVRButtonConfirm.onClick.AddListener(OnContentPopupErrorConfirmed);
            }
        }

        private void SubscribeDefaultOperationEvents(ContentLoadOperation operation) {
            operation.OperationChanged += OnContentDownloadOperationChanged;
            operation.OperationStatusChanged += OnContentDownloadOperationStatusChanged;
            operation.PercentageChanged += OnContentDownloadPercentageChanged;
            operation.Failed += OnContentUpdateFailed;
        }

        private void OnContentPopupErrorConfirmed() {
            if (EchoExplore.CurrentExploreMode == ExploreMode.VR) {
                contentLoadStatusVRPopupWindow.SetActive(false);

                contentLoadStatusVRButtonConfirm.gameObject.SetActive(false);
                contentLoadStatusVRButtonConfirm.onClick.RemoveListener(OnContentPopupErrorConfirmed);
            }

            onContentLoadFail?.Invoke();
        }
        #endregion

        #region Popup Handling

        /// <summary>
        /// Displays the popup to have the user accept content updates.
        /// </summary>
        /// <param name="downloadSize">The total size of the content to download, in bytes.</param>
        private IEnumerator DisplayAddressableContentUpdateRoutine(long downloadSize) {
            StringBuilder builder = new StringBuilder();
            yield return BuildContentPopupUpdateText(downloadSize, builder);

            string text = builder.ToString();

            if (EchoExplore.CurrentExploreMode == ExploreMode.VR) {
                contentLoadStatusVRPopupText.text = text;

                contentLoadStatusVRPopupWindow.SetActive(true);
                contentLoadStatusVRButtonConfirm.gameObject.SetActive(true);
                contentLoadStatusVRButtonConfirm.onClick.AddListener(OnAddressableContentUpdateAccepted);
            } else {
                _menuManager.defaultPopup.OpenWithLocalizedText(contentPopupUpdateTitle, text, false);
                _menuManager.defaultPopup.onButtonConfirm += OnAddressableContentUpdateAccepted;
            }
        }

        private IEnumerator BuildContentPopupUpdateText(long downloadSize, StringBuilder builder) {
            // Label
            yield return builder.AppendLocalizedString(contentPopupUpdateTextAvailable);
            builder.Append('\n');

            // Update filesize
            yield return builder.AppendLocalizedString(contentPopupUpdateTextFilesize);
            builder.Append(' ');

            double mbs = downloadSize / 1024d / 1024d;
            builder.Append($"{mbs:F2} MB");
        }
        #endregion
    }
}
