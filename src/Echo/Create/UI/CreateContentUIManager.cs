/*
 * Runs the organisation content download and shows its progress in the create menu. LoadContent
 * creates a download operation for the current user, wires its events to the status texts and
 * progress bar, and starts it. On success the status text switches to a localized message and
 * onContentLoadSuccess fires. On failure a popup shows the reason.
 */
using Cysharp.Threading.Tasks;
using Echo.Networking;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Localization;
using UnityEngine.UI;

namespace Echo.Create.UI
{
    public class CreateContentUIManager : MonoBehaviour
    {
        [Header("Content Load Objects")]
        [SerializeField] private TMP_Text _contentLoadStatusText;
        [SerializeField] private GameObject _contentLoadStatusBar;
        [SerializeField] private Image _contentLoadStatusBarProgress;
        [SerializeField] private TMP_Text _contentLoadStatusBarText;
        
        [Header("Localization")]
        [SerializeField] private LocalizedStringTable _stringTable;
        [SerializeField] private LocalizedString _contentLoadFailTitle;
        [SerializeField] private LocalizedString _contentLoadFailText;
        [SerializeField] private LocalizedString _contentLoadSuccessText;

        [Header("Content Load Events")]
        public UnityEvent onContentLoadSuccess;
        public UnityEvent onContentLoadFail;
        
        private CreateMenuManager _menuManager;
        private ContentLoadOperation _downloadOperation;

        private void Awake()
        {
            // Needs a CreateMenuManager on this object or a parent, because its default popup
            // reports failures.
            _menuManager = GetComponentInParent<CreateMenuManager>();
        }
        
        /// <summary>
        /// Registered on the failure popup's confirm button, so onContentLoadFail fires only after
        /// the user dismisses the error.
        /// </summary>
        private void OnUpdateFailedAccepted()
        {
            onContentLoadFail?.Invoke();
        }
        
        public void LoadContent()
        {
            var organization = EchoCreate.authentication.currentUser;
            
            // Load all organisation content
            _downloadOperation = EchoCreate.content.DownloadOrganisationData(organization);
            // Handlers are attached and the string table applied before Start, so no early event
            // or status string is missed.
            _downloadOperation.OperationChanged += OnContentDownloadOperationChanged;
            _downloadOperation.OperationStatusChanged += OnContentDownloadOperationStatusChanged;
            _downloadOperation.PercentageChanged += OnContentDownloadPercentageChanged;
            _downloadOperation.Failed += OnContentDownloadFailed;
            _downloadOperation.Finished += OnContentDownloadFinished;
            
            // Set localization
            _downloadOperation.Localize(_stringTable);
            
            _downloadOperation.Start();
        }
        
        private void OnContentDownloadOperationStatusChanged(string newStatus)
        {
            // The detailed status goes to the bar label. OnContentDownloadOperationChanged puts
            // the current step name in the main status text.
            _contentLoadStatusBarText.text = newStatus;
        }

        private void OnContentDownloadPercentageChanged(float newPercentage)
        {
            // The percentage is written directly as the image fillAmount, which Unity treats as a
            // 0 to 1 range.
            _contentLoadStatusBarProgress.fillAmount = newPercentage;
        }

        private void OnContentDownloadOperationChanged(string newOperation)
        {
            _contentLoadStatusText.text = newOperation;
        }

        private void OnContentDownloadFailed(string reason)
        {
            _contentLoadStatusText.SetLocalizedString(_contentLoadFailText);
            _menuManager.defaultPopup.OpenWithLocalizedText(_contentLoadFailTitle, reason, false);
            _menuManager.defaultPopup.onButtonConfirm += OnUpdateFailedAccepted;
        }

        private void OnContentDownloadFinished()
        {
            _downloadOperation = null;
            
            _contentLoadStatusText.SetLocalizedString(_contentLoadSuccessText);
            onContentLoadSuccess?.Invoke();
        }
    }
}
