/*
 * Shows and hides a popup object by fading its CanvasGroup alpha with LeanTween. It can open
 * plainly, with given text, with localized text loaded asynchronously, or as a progress display
 * while a coroutine runs. Every open path goes through OpenPopup, which cancels any running tween
 * and fades in only if the popup is not already open. Close fades out and deactivates the object
 * when the tween completes. Confirm and Cancel run the inspector UnityEvents and the code
 * subscribers, and each clears the opposite event's subscribers. Awake takes the CanvasGroup from
 * popupObject, so that object must carry one.
 */
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Localization;
using TMPro;
using Echo.Shared;

namespace Echo
{
    /// <summary>
    /// This script handles the fade-in and fade-out of a GameObject on command. The intent is that the GameObject contains required
    /// UI information, which will then be accessible to the user.
    /// </summary>
    public class Popup : MonoBehaviour
    {
        [Header("Visibility Settings")]
        [SerializeField] private float fadeDuration = 0.25f;

        [Header("Components")]
        [SerializeField] private GameObject popupObject;
        [SerializeField] private TMP_Text titleText;
        [SerializeField] private TMP_Text popupText;
        [SerializeField] private GameObject buttons;
        [SerializeField] private GameObject confirmButton;
        [SerializeField] private GameObject cancelButton;

        [Header("Button Events")]
        [SerializeField] private UnityEvent onConfirmEvent;
        [SerializeField] private UnityEvent onCancelEvent;

        private CanvasGroup _canvasGroup;
        /// <summary>
        /// Set as soon as a fade starts, not when it finishes, so Open and Close respond to the
        /// intended state even mid-fade.
        /// </summary>
        public bool IsOpened { get; private set; }

        public event Action onButtonConfirm;
        public event Action onButtonCancel;
        /// <summary>
        /// One-shot: subscribers are cleared after Close raises it.
        /// </summary>
        public event Action onClosed;

        /// <summary>
        /// Shortest time in seconds a routine popup stays up before its callback runs, so quick
        /// routines do not merely flash.
        /// </summary>
        private const float MIN_ROUTINE_TIME = 0.75f;

        private void Awake()
        {
            if (popupObject == null)
            {
                popupObject = gameObject;
            }

            _canvasGroup = popupObject.GetComponent<CanvasGroup>();
        }

        public void Open()
        {
            OpenPopup(hasButtons: true);
        }

        public void OpenWithText(string title, string text, bool hasCancelButton)
        {
            if (titleText != null)
            {
                titleText.text = title;
            }

            if (popupText != null)
            {
                popupText.text = text;
            }

            // Confirm is always shown here, while cancel follows the argument.
            cancelButton.SetActive(hasCancelButton);
            confirmButton.SetActive(true);

            OpenPopup(hasButtons: true);
        }

        public void OpenWithLocalizedText(LocalizedString title, LocalizedString text, bool hasCancelButton = true)
        {
            cancelButton.SetActive(hasCancelButton);
            confirmButton.SetActive(true);

            // The popup opens at once with whatever text it already held, and the localized
            // strings replace that text once both lookups complete.
            OpenPopup(hasButtons: true);
            StartCoroutine(OpenWithLocalizedTextRoutine(title, text, hasCancelButton));
        }

        public void OpenWithLocalizedText(LocalizedString title, string text, bool hasCancelButton = true)
        {
            cancelButton.SetActive(hasCancelButton);
            confirmButton.SetActive(true);

            OpenPopup(hasButtons: true);
            StartCoroutine(OpenWithLocalizedTextRoutine(title, text, hasCancelButton));
        }

        private IEnumerator OpenWithLocalizedTextRoutine(LocalizedString title, LocalizedString text, bool hasCancelButton)
        {
            // Set the text of the popup text objects
            var titleOperation = title.GetLocalizedStringAsync();
            var textOperation = text.GetLocalizedStringAsync();

            // Waits one frame at a time until both asynchronous lookups finish, then writes the
            // results only to text fields that are assigned.
            while (!titleOperation.IsDone || !textOperation.IsDone)
            {
                yield return null;
            }

            if (titleText != null)
            {
                titleText.text = titleOperation.Result;
            }

            if (popupText != null)
            {
                popupText.text = textOperation.Result;
            }
        }

        private IEnumerator OpenWithLocalizedTextRoutine(LocalizedString title, string text, bool hasCancelButton)
        {
            // Set the text of the popup text objects
            var titleOperation = title.GetLocalizedStringAsync();

            while (!titleOperation.IsDone)
            {
                yield return null;
            }

            if (titleText != null)
            {
                titleText.text = titleOperation.Result;
            }

            if (popupText != null)
            {
                popupText.text = text;
            }
        }

        /// <summary>
        /// Shows a message with the button row hidden while the routine runs, and returns the
        /// coroutine that waits for it; the callback receives this popup. Existing confirm and
        /// cancel subscribers are dropped, since no buttons can raise them. popupText must be
        /// assigned here, while titleText may be missing.
        /// </summary>
        public Coroutine OpenForRoutine(string title, string text, IEnumerator routine, System.Action<Popup> callback = null)
        {
            if (titleText)
            {
                titleText.text = title;
            }
            popupText.text = text;

            onButtonConfirm = null;
            onButtonCancel = null;

            OpenPopup(hasButtons: false);

            return StartCoroutine(WaitForRoutine(routine, callback));
        }

        public Coroutine OpenForRoutineLocalized(LocalizedString title, LocalizedString text, IEnumerator routine, System.Action<Popup> callback = null)
        {
            onButtonConfirm = null;
            onButtonCancel = null;

            // Without a callback, the popup closes itself once the routine and the minimum display
            // time are over.
            if (callback == null)
            {
                callback = p =>
                {
                    p.Close();
                };
            }

            OpenPopup(hasButtons: false);
            // The text lookup runs as its own coroutine next to the wait, so the routine can start
            // before the localized text is ready.
            StartCoroutine(OpenForRoutineLocalizedRoutine(title, text, routine, callback));

            return StartCoroutine(WaitForRoutine(routine, callback));
        }

        private IEnumerator OpenForRoutineLocalizedRoutine(LocalizedString title, LocalizedString text, IEnumerator routine, Action<Popup> callback = null) {
            var titleOperation = title.GetLocalizedStringAsync();
            var textOperation = text.GetLocalizedStringAsync();

            while (!titleOperation.IsDone || !textOperation.IsDone)
            {
                yield return null;
            }

            if (titleText != null)
            {
                titleText.text = titleOperation.Result;
            }
            popupText.text = textOperation.Result;
        }

        private void OpenPopup(bool hasButtons)
        {
            if (popupObject == null)
            {
                popupObject = gameObject;
            }

            if (buttons != null)
            {
                buttons.SetActive(hasButtons);
            }

            // Cancelling the object's tweens stops a running fade-out, so reopening during a close
            // keeps its Disable completion from deactivating the object.
            LeanTween.cancel(popupObject);

            if (!IsOpened)
            {
                if (!popupObject.activeInHierarchy)
                {
                    popupObject.SetActive(true);
                    // Alpha is reset to 0 only when the object was inactive, so an object still
                    // fading out fades back in from its current alpha.
                    _canvasGroup.alpha = 0;
                }

                LeanTween.alphaCanvas(_canvasGroup, 1, fadeDuration);
                IsOpened = true;
            }
        }

        public void Close()
        {
            if (IsOpened)
            {
                // The object stays active until the fade completes, and then Disable deactivates
                // it.
                LeanTween.alphaCanvas(_canvasGroup, 0, fadeDuration).setOnComplete(Disable);

                IsOpened = false;
                // onClosed fires when the fade-out begins, not when it ends.
                onClosed?.Invoke();
                onClosed = null;
            }
        }

        private void Disable()
        {
            popupObject.SetActive(false);
        }

        public void Confirm()
        {
            onConfirmEvent?.Invoke();
            // Clearing the cancel subscribers stops a handler registered for one answer from
            // firing on a later, unrelated use of the popup.
            ActionUtility.InvokeKeepingNewSubscribers(ref onButtonConfirm);
            onButtonCancel = null;
        }

        public void Cancel()
        {
            onCancelEvent?.Invoke();
            ActionUtility.InvokeKeepingNewSubscribers(ref onButtonCancel);
            onButtonConfirm = null;
        }
        
        private IEnumerator WaitForRoutine(IEnumerator routine, System.Action<Popup> callback)
        {
            var startTime = Time.time;

            yield return routine;

            // Example: a routine that ends 0.3 s after the start waits another 0.45 s, while one
            // lasting 1 s gets no extra wait.
            if (startTime + MIN_ROUTINE_TIME > Time.time)
            {
                yield return new WaitForSeconds(startTime + MIN_ROUTINE_TIME - Time.time);
            }

            callback?.Invoke(this);
        }

        public void Toggle()
        {
            if (IsOpened)
            {
                Close();
            }
            else
            {
                Open();
            }
        }
    }
}
