/*
 * Runs the guest user's addressable content update for multiplayer. LoadContent checks that
 * catalogs are loaded. When offline it loads content directly; otherwise it finds and downloads
 * updated catalogs, then asks for the download size. A non-null size opens a confirm/decline
 * prompt, in a VR window or a desktop popup; no size goes straight to loading. The download or
 * load operation reports into the shared status text and bar, and when it finishes, user-uploaded
 * images and then videos are fetched before onContentUpdateComplete fires. Catalog, size and
 * operation failures all end in OnContentUpdateFailed, which shows the error state and raises
 * onContentLoadFail.
 */
using Echo.Networking;
using Echo.Shared.Api;
using OpenUtility.Data;
using OpenUtility.Data.Addressable;
using System;
using System.Collections;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Localization;
using UnityEngine.UI;

namespace Echo
{
	/// <summary>
	/// Handles the Addressable Content Update Status for GuestUser multiplayer.
	/// </summary>
	public class ExploreGuestContentUIManager : MonoBehaviour
	{
		[Header("Content Load Objects")]
		[SerializeField] private TMP_Text contentLoadStatusText;
		[SerializeField] private GameObject contentLoadStatusBar;
		[SerializeField] private Image contentLoadStatusBarProgress;
		[SerializeField] private TMP_Text contentLoadStatusBarText;
		[SerializeField] private Button contentLoadStatusButtonConfirm;
		[SerializeField] private Button contentLoadStatusButtonCancel;

		[Header("VR Components")]
		[SerializeField] private GameObject contentLoadVRPopupWindow;
		[SerializeField] private TMP_Text contentLoadVRPopupText;

		[Header("Content Status")]
		[SerializeField] private LocalizedString contentStatusChecking;
		[SerializeField] private LocalizedString contentStatusFound;
		[SerializeField] private LocalizedString contentStatusDownloading;
		[SerializeField] private LocalizedString contentStatusProcessing;
		[SerializeField] private LocalizedString contentStatusCompleted;
		[SerializeField] private LocalizedString contentStatusLoadFail;

		[Header("Content Popup")]
		[SerializeField] private LocalizedString contentPopupTitle;
		[SerializeField] private LocalizedString contentPopupTextFilesize;
		[SerializeField] private LocalizedString contentPopupTextRequirement;
		[SerializeField] private LocalizedString contentPopupTextConfirmation;
		[SerializeField] private LocalizedString contentPopupErrorTitle;
		[SerializeField] private LocalizedString contentPopupErrorText;
		[SerializeField] private LocalizedString _userImagesDownloadStatus;
		[SerializeField] private LocalizedString _userVideosDownloadStatus;

		[Header("General Localization")]
		[SerializeField] private LocalizedStringTable _stringTable;

		[Header("Timing")]
		[SerializeField] private float contentLoadStatusEventDelay = 0.5f;

		[Header("References")]
		[SerializeField] private ExploreMenuManager _menuManager;

		[Header("Content Update Events")]
		public UnityEvent onContentUpdateComplete;
		public UnityEvent onContentUpdateDecline;
		public UnityEvent onContentLoadFail;

		/// <summary>
		/// Shared systems are resolved in Awake, so LoadContent and the operation helpers rely on
		/// Awake having run first.
		/// </summary>
		private ConnectionSystem _connectionSystem;
		private ContentSystem _contentSystem;
		private ExploreMultiplayerSystem _multiplayer;

		private void Awake()
		{
			_connectionSystem = EchoApp.GetSharedSystem<ConnectionSystem>();
			_contentSystem = EchoApp.GetSharedSystem<ContentSystem>();
			_multiplayer = EchoApp.GetSharedSystem<ExploreMultiplayerSystem>();
		}

		private void OnEnable()
		{
			// Resets to the checking state each time the object is enabled, so progress from an
			// earlier run is not left on screen.
			LocalizationUtility.SetLocalizedString(contentLoadStatusText, contentStatusChecking);
			contentLoadStatusBar.SetActive(false);
		}

		public void LoadContent()
		{
			// Catalogs are a precondition for every later step, so the update is failed outright
			// instead of being attempted.
			if (!AddressableContentManager.HasLoadedCatalogs)
			{
				Debug.LogError("Content catalogs should be loaded before loading content. Something went wrong in the loading process.");
				OnContentUpdateFailed("Missing content catalogs.");
				return;
			}

			// Offline, the update check is skipped entirely and content is loaded without looking
			// for updates.
			if (!_connectionSystem.HasConnection)
			{
				Debug.Log("No connection. Loading addressable content...");
				LoadAddressableContent();
				return;
			}

			Debug.Log("Checking for updates...");
			AddressableContentManager.GetUpdatedCatalogs(OnUpdatedCatalogRetrievalFinished);
		}

		private void OnUpdatedCatalogRetrievalFinished(DataRequestResult<string[]> result)
		{
			if (!result.success)
			{
				Debug.LogError("Failed to receive updated catalogs.");
				OnContentUpdateFailed(result.error);
				return;
			}

			string[] updatedCatalogs = result.data;
			// An empty array only means no catalog changed; content bundles may still need
			// downloading, so the size is still checked.
			if (updatedCatalogs.Length == 0)
			{
				Debug.Log("No updated catalogs found. Checking addressable content update...");
				AddressableContentManager.GetDownloadSize(OnAddressableContentDownloadSizeReceived);
				return;
			}

			Debug.Log($"Found {updatedCatalogs.Length} updated catalogs. Downloading updated catalogs...");
			AddressableContentManager.DownloadUpdatedCatalogs(updatedCatalogs, OnUpdatedCatalogDownloadFinished);
		}

		/// <summary>
		/// After new catalogs are downloaded, the flow rejoins the same download-size check used
		/// when none were found.
		/// </summary>
		private void OnUpdatedCatalogDownloadFinished(RequestResult result)
		{
			if (result.success)
			{
				Debug.Log("Downloaded updated catalogs. Checking addressable content update...");
				AddressableContentManager.GetDownloadSize(OnAddressableContentDownloadSizeReceived);
			}
			else
			{
				Debug.LogError("Failed to download updated catalogs.");
				OnContentUpdateFailed(result.error);
			}
		}

		private void OnAddressableContentDownloadSizeReceived(DataRequestResult<long?> result)
		{
			if (!result.success)
			{
				Debug.LogError("Failed to receive download size.");
				OnContentUpdateFailed(result.error);
				return;
			}

			long? downloadSize = result.data;
			// Only a null size means nothing to download; any non-null value, even zero, shows the
			// prompt.
			if (downloadSize != null)
			{
				Debug.Log($"Available content to download found (Byte Size: {downloadSize.Value}). Prompting user...");
				LocalizationUtility.SetLocalizedString(contentLoadStatusText, contentStatusFound);
				StartCoroutine(DisplayAddressableContentUpdateRoutine(downloadSize.Value));
				return;
			}

			Debug.Log("No content to download. Loading addressable content...");
			LoadAddressableContent();
		}

		private void OnContentUpdateFailed(string reason)
		{
			Debug.LogError($"Content update failed: {reason}");

			// The progress bar is hidden so the failure text is not shown next to a stale partial
			// bar.
			contentLoadStatusBar.SetActive(false);
			LocalizationUtility.SetLocalizedString(contentLoadStatusText, contentStatusLoadFail);

			// In VR the failure event is raised after a short delay. On desktop it is raised only
			// after the user confirms the error popup.
			if(EchoExplore.CurrentExploreMode == ExploreMode.VR)
			{
				StartCoroutine(OnContentPopupErrorConfirmedWithDelay());
			} 
			else
			{
				DisplayDesktopFeedback();
			}

			void DisplayDesktopFeedback()
			{
				_menuManager.defaultPopup.OpenWithLocalizedText(contentPopupErrorTitle, contentPopupErrorText, false);
				_menuManager.defaultPopup.onButtonConfirm += OnContentPopupErrorConfirmed;
			}
		}

		private IEnumerator OnContentPopupErrorConfirmedWithDelay()
		{
			yield return new WaitForSeconds(contentLoadStatusEventDelay);
			OnContentPopupErrorConfirmed();
		}

		private void OnContentPopupErrorConfirmed()
		{
			onContentLoadFail?.Invoke();
		}

		private void DownloadAddressableContent()
		{
			contentLoadStatusBar.SetActive(true);

			// The guest organization takes its properties from the multiplayer session's shared
			// file info, and the content operation is scoped to it.
			var organization = UserInOrganization.Guest().SetProperties(_multiplayer.SharedFileInfo);
			var downloadOperation = _contentSystem.DownloadAddressableContent(organization);
			SubscribeDefaultOperationEvents(downloadOperation);
			// Both the download path and the load path finish into the same handler, so required
			// user files are fetched either way.
			downloadOperation.Finished += OnAddressableContentLoadFinished;
			downloadOperation.Localize(_stringTable);
			// Handlers and localization are attached before Start, so events raised once the
			// operation begins reach the status UI.
			downloadOperation.Start();
		}

		private void LoadAddressableContent()
		{
			contentLoadStatusBar.SetActive(true);

			var organization = UserInOrganization.Guest().SetProperties(_multiplayer.SharedFileInfo);
			var loadOperation = _contentSystem.LoadAddressableContent(organization);
			SubscribeDefaultOperationEvents(loadOperation);
			loadOperation.Finished += OnAddressableContentLoadFinished;
			loadOperation.Localize(_stringTable);
			loadOperation.Start();
		}

		private void OnAddressableContentLoadFinished()
		{
			// Completion is reported only after the required user files download, not when the
			// addressable operation finishes.
			StartCoroutine(DownloadRequiredFiles(OnRequiredFilesDownloaded));
		}

		/// <summary>
		/// Images and videos are fetched one after the other, each through its own parallel
		/// routine. The status text switches between the two phases, and the callback runs only
		/// after both yields return.
		/// </summary>
		private IEnumerator DownloadRequiredFiles(Action callback)
		{
			var fileInfo = _multiplayer.SharedFileInfo;
			var sharedUser = UserInOrganization.Guest().SetProperties(fileInfo);

			// Images
			LocalizationUtility.SetLocalizedString(contentLoadStatusText, _userImagesDownloadStatus);
			yield return EchoExplore.images.DownloadRoutineParallel(sharedUser, ImageType.UserUploadedImage, OnRemoteFileDownloadStatusUpdate);

			// Videos
			LocalizationUtility.SetLocalizedString(contentLoadStatusText, _userVideosDownloadStatus);
			yield return EchoExplore.videos.DownloadRoutineParallel(sharedUser, VideoType.UserUploadedVideo, OnRemoteFileDownloadStatusUpdate);

			callback();
		}

		private void OnRemoteFileDownloadStatusUpdate(RemoteFileDownloadStatus status)
		{
			contentLoadStatusBarText.text = $"{status.resultCount}/{status.totalCount}";
			// For example, 3 of 12 files gives a fill of 0.25. A total of zero shows a full bar
			// and avoids dividing by zero.
			contentLoadStatusBarProgress.fillAmount = status.totalCount > 0 ? (float)status.resultCount / status.totalCount : 1.0f;
		}

		private void OnRequiredFilesDownloaded()
		{
			contentLoadStatusBar.SetActive(false);
			LocalizationUtility.SetLocalizedString(contentLoadStatusText, contentStatusCompleted);
			onContentUpdateComplete?.Invoke();
		}

		#region Listeners

		/// <summary>
		/// Operation status strings go to the bar's own label. Operation names replace the main
		/// status text, overwriting the localized status set earlier.
		/// </summary>
		private void OnContentDownloadOperationStatusChanged(string newStatus)
		{
			contentLoadStatusBarText.text = newStatus;
		}

		private void OnContentDownloadPercentageChanged(float newPercentage)
		{
			contentLoadStatusBarProgress.fillAmount = newPercentage;
		}

		private void OnContentDownloadOperationChanged(string newOperation)
		{
			contentLoadStatusText.text = newOperation;
		}

		#endregion

		#region Utilities

		/// <summary>
		/// Subscribes to the default events for a download/load operation.
		/// This also subscribes OnContentUpdateFailed to the Failed event.
		/// </summary>
		/// <param name="operation">The operation to subscribe to.</param>
		private void SubscribeDefaultOperationEvents(ContentLoadOperation operation)
		{
			operation.OperationChanged += OnContentDownloadOperationChanged;
			operation.OperationStatusChanged += OnContentDownloadOperationStatusChanged;
			operation.PercentageChanged += OnContentDownloadPercentageChanged;
			// Failed passes a reason string, which matches OnContentUpdateFailed, so operation
			// failures share the catalog error path.
			operation.Failed += OnContentUpdateFailed;
		}

		/// <summary>
		/// Displays the addressable content update window if any new content is available.
		/// </summary>
		/// <param name="downloadSize">Number of bytes for the download size.</param>
		private IEnumerator DisplayAddressableContentUpdateRoutine(long downloadSize)
		{
			StringBuilder builder = new StringBuilder();

			// Each appended string is localized asynchronously, so the builder is read only after
			// the nested routine has finished.
			yield return BuildContentPopupUpdateText(downloadSize, builder);
			string content = builder.ToString();

			if (EchoExplore.CurrentExploreMode == ExploreMode.VR)
			{
				contentLoadVRPopupText.text = content;
				contentLoadVRPopupWindow.SetActive(true);
				// The VR prompt uses the window's own confirm and cancel buttons, which are shown
				// here and hidden again by the accept and decline handlers.
				contentLoadStatusButtonConfirm.gameObject.SetActive(true);
				contentLoadStatusButtonCancel.gameObject.SetActive(true);
			}
			else
			{
				_menuManager.defaultPopup.OpenWithLocalizedText(contentPopupTitle, content);
				// On desktop the popup's confirm and cancel events drive the accepted and declined
				// handlers below.
				_menuManager.defaultPopup.onButtonConfirm += OnAddressableContentUpdateAccepted;
				_menuManager.defaultPopup.onButtonCancel += OnAddressableContentUpdateDeclined;
			}
		}

		/// <summary>
		/// Hides any VR prompt elements before starting the download operation, whose progress then
		/// uses the status bar.
		/// </summary>
		public void OnAddressableContentUpdateAccepted()
		{
			Debug.Log("Accepted content update. Downloading addressable content...");
			if (EchoExplore.CurrentExploreMode == ExploreMode.VR)
			{
				contentLoadVRPopupWindow.SetActive(false);
				contentLoadStatusButtonConfirm.gameObject.SetActive(false);
				contentLoadStatusButtonCancel.gameObject.SetActive(false);
			}
			DownloadAddressableContent();
		}

		public void OnAddressableContentUpdateDeclined()
		{
			Debug.Log("Declined content update. Skipping download...");
			if (EchoExplore.CurrentExploreMode == ExploreMode.VR)
			{
				contentLoadVRPopupWindow.SetActive(false);
				contentLoadStatusButtonConfirm.gameObject.SetActive(false);
				contentLoadStatusButtonCancel.gameObject.SetActive(false);
			}
			// Declining skips the download and raises the decline event. No load operation runs on
			// this path.
			onContentUpdateDecline?.Invoke();
		}

		private IEnumerator BuildContentPopupUpdateText(long downloadSize, StringBuilder builder)
		{
			yield return LocalizationUtility.AppendLocalizedString(builder, contentPopupTextRequirement);
			builder.Append('\n');

			yield return LocalizationUtility.AppendLocalizedString(builder, contentPopupTextFilesize);
			// Binary megabytes: 5,242,880 bytes is 5,242,880 / 1024 / 1024 = 5.00, shown as "5.00
			// MB".
			double size = downloadSize / 1024d / 1024d; // Convert bytes to MB
			builder.Append($"{size:F2} MB");
			builder.Append('\n');

			yield return LocalizationUtility.AppendLocalizedString(builder, contentPopupTextConfirmation);
		}

		#endregion
	}
}
