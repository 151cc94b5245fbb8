/*
 * Password change form. It checks the three input fields, then sends the user name with the old
 * and new passwords to the UpdatePassword endpoint on the host supplied by the authentication
 * system. The outcome is reported through a localized status line and UnityEvents. A running
 * request is tracked in one coroutine field, which blocks further submits while the submit button
 * stays disabled until the request ends. On success, the status is shown at once, but the success
 * event fires only after a configurable delay of 1.5 s by default.
 */
using System.Collections;
using Echo.Networking;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Localization;
using UnityEngine.Networking;
using UnityEngine.UI;

namespace Echo
{
	/// <summary>
	/// Manages the UI for changing a user's password, including status messages and input fields.
	/// </summary>
	public class PasswordChangeUIManager : MonoBehaviour
	{
		#region Interface Elements

		[Header("Status")]
		[SerializeField] private TMP_Text _status;
		[SerializeField] private LocalizedString _confirmationPasswordMismatchStatus;
		[SerializeField] private LocalizedString _passwordUpdateSuccessStatus;
		[SerializeField] private LocalizedString _passwordUpdateError;

		[Header("Input")]
		[SerializeField] private TMP_InputField _oldPassword;
		[SerializeField] private TMP_InputField _newPassword;
		[SerializeField] private TMP_InputField _repeatPassword;
		[SerializeField] private Button _submitButton;

		#endregion

		#region Navigation

		[Header("Navigation")]
		[SerializeField] private GameObject activateUIElementOnOpen;

		#endregion

		#region Event Handlers

		[Header("Events")]
		[SerializeField] private UnityEvent _onPasswordUpdateSuccess;
		[SerializeField] private UnityEvent _onPasswordUpdateFailed;

		#endregion

		#region Timing

		[Header("Timing")]
		[SerializeField] private float _passwordUpdateStatusEventDelay = 1.5f;
		private Coroutine _passwordUpdateRoutine;

		#endregion

		/// <summary>
		/// Clears the status and, if a request was still marked as running, drops that mark and
		/// re-enables submit.
		/// </summary>
		private void OnEnable()
		{
			_status.text = string.Empty;
			if (_passwordUpdateRoutine != null)
			{
				_passwordUpdateRoutine = null;
				_submitButton.interactable = true;
			}
			// Delay this action by 1 frame to not overwrite the localized string initialization that happens in LocalizationUtility.SetLocalizedString.
			StartCoroutine(ActivateFirstInputField());
		}

		/// <summary>
		/// Waits until the end of the frame before selecting the configured element.
		/// </summary>
		private IEnumerator ActivateFirstInputField()
		{
			yield return new WaitForEndOfFrame();
			UnityEngine.EventSystems.EventSystem.current.SetSelectedGameObject(activateUIElementOnOpen);
		}

		/// <summary>
		/// Submits a request to change the user's password, performing validation and updating the UI accordingly.
		/// </summary>
		public void SubmitNewPassword()
		{
			// Perform idiot checks
			var oldPassword = _oldPassword.text;
			// An empty old password returns silently, with no status message.
			if (string.IsNullOrEmpty(oldPassword))
			{
				return;
			}

			var newPassword = _newPassword.text;
			var repeatPassword = _repeatPassword.text;
			// A mismatched confirmation shows a status and stops before any request; reusing the
			// old password only logs a warning and still proceeds.
			if (newPassword != repeatPassword)
			{
				LocalizationUtility.SetLocalizedString(_status, _confirmationPasswordMismatchStatus);
				return;
			}

			if (oldPassword == newPassword)
			{
				Debug.LogWarning("Using the same password as the old password.");
			}

			// Validation runs before this check, so a mismatch message can still appear while a
			// request is running.
			if (_passwordUpdateRoutine != null)
			{
				return;
			}

			// Perform password change
			var authenticationSystem = EchoApp.GetSharedSystem<AuthenticationSystem>(false);
			authenticationSystem.GetApiCredentials(out var apiSubscriptionKey, out var subscriptionKeyHost);

			var username = authenticationSystem.currentUser.username;
			// The endpoint is the host string with "UpdatePassword" appended directly, so the host
			// must already end with any separator it needs.
			var endPoint = subscriptionKeyHost + "UpdatePassword";

			_passwordUpdateRoutine = StartCoroutine(PasswordUpdateRequestRoutine(
				username, oldPassword, newPassword,
				endPoint, apiSubscriptionKey
			));

			_submitButton.interactable = false;
		}

		private IEnumerator PasswordUpdateRequestRoutine(
			string username, string oldPassword, string newPassword,
			string endPoint, string apiSubscriptionKey
		)
		{
			// Sent as compact JSON through the request helper, together with the subscription key.
			var payload = new JObject
			{
				["username"] = username,
				["oldPassword"] = oldPassword,
				["newPassword"] = newPassword
			};

			using (var request = AzureFunctionsRequest.Get(payload.ToString(Formatting.None), endPoint, apiSubscriptionKey))
			{
				yield return request.SendWebRequest();
				// Any non-success result shows the error status and fires the failure event
				// without delay.
				if (request.result != UnityWebRequest.Result.Success)
				{
					Debug.LogError("Failed to update password: " + request.error);
					LocalizationUtility.SetLocalizedString(_status, _passwordUpdateError);
					_onPasswordUpdateFailed?.Invoke();
				}
				else
				{
					LocalizationUtility.SetLocalizedString(_status, _passwordUpdateSuccessStatus);
					yield return new WaitForSeconds(_passwordUpdateStatusEventDelay);
					_onPasswordUpdateSuccess?.Invoke();
				}
			}

			// Reached after either branch, so the button is re-enabled and a new submit is
			// allowed.
			_passwordUpdateRoutine = null;
			_submitButton.interactable = true;
		}
	}
}
