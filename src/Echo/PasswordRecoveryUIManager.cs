/*
 * Password recovery form. It sends the entered user name to the RequestNewPassword endpoint and
 * reports the outcome through UnityEvents, allowing one request at a time. The submit button stays
 * disabled while the request coroutine runs, and both are reset when the object is disabled. The
 * status text shows a sending message during the request; only an empty user name sets the error
 * status here.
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
	/// Manages the UI processes for password recovery, including sending recovery emails and handling UI events.
	/// </summary>
	public class PasswordRecoveryUIManager : MonoBehaviour
	{
		#region Interface Elements

		[Header("Interface Elements")]
		[SerializeField] private TMP_Text passwordRecoveryStatusText;
		[SerializeField] private TMP_InputField usernameInputField;
		[SerializeField] private Button submitButton;

		#endregion

		#region Events

		[Header("Localization Strings")]
		[SerializeField] private LocalizedString passwordRecoveryStatusSend;
		[SerializeField] private LocalizedString passwordRecoveryStatusError;

		[Header("Cloud connection Events")]
		[SerializeField] private UnityEvent onPasswordRecoverySuccess;
		[SerializeField] private UnityEvent onPasswordRecoveryFail;

		#endregion

		#region Timing

		[Header("Timing")]
		[SerializeField] private float passwordRecoveryStatusEventDelay = 0.5f;

		#endregion

		private Coroutine _passwordRecoveryRequestRoutine;

		private void OnEnable()
		{
			// unset the status message text
			passwordRecoveryStatusText.text = string.Empty;
		}

		private void OnDisable()
		{
			// coroutines do not survive deactivation, so release the request state
			_passwordRecoveryRequestRoutine = null;
			submitButton.interactable = true;
		}

		/// <summary>
		/// Initiates the password recovery process by sending a request to the server.
		/// </summary>
		public void ResetPassword()
		{
			// Perform idiot checks
			var username = usernameInputField.text;
			// Input that StringUtility treats as empty shows the error status, and nothing is
			// sent.
			if (StringUtility.IsInputFieldEmpty(username))
			{
				LocalizationUtility.SetLocalizedString(passwordRecoveryStatusText, passwordRecoveryStatusError);
				return;
			}

			// Ignored while a request is running.
			if (_passwordRecoveryRequestRoutine != null)
			{
				return;
			}

			// Perform password recovery request
			var authenticationSystem = EchoApp.GetSharedSystem<AuthenticationSystem>(false);
			authenticationSystem.GetApiCredentials(out var apiSubscriptionKey, out var subscriptionKeyHost);

			var endPoint = subscriptionKeyHost + "RequestNewPassword";

			_passwordRecoveryRequestRoutine = StartCoroutine(PasswordRecoveryRequestRoutine(
				username, endPoint, apiSubscriptionKey
			));

			submitButton.interactable = false;
		}

		private IEnumerator PasswordRecoveryRequestRoutine
		(
			string username, string endPoint, string apiSubscriptionKey
		)
		{
			var payload = new JObject
			{
				["username"] = username
			};

			using (var request = AzureFunctionsRequest.Get(payload.ToString(Formatting.None), endPoint, apiSubscriptionKey))
			{
				// The sending status is set before the request goes out, and this method does not
				// replace it on success or on failure.
				LocalizationUtility.SetLocalizedString(passwordRecoveryStatusText, passwordRecoveryStatusSend);

				yield return request.SendWebRequest();
				if (request.result != UnityWebRequest.Result.Success)
				{
					Debug.LogError("Failed to send password recovery request: " + request.error);
					onPasswordRecoveryFail?.Invoke();
				}
				else
				{
					// On success, the event fires after passwordRecoveryStatusEventDelay, 0.5 s by
					// default.
					yield return new WaitForSeconds(passwordRecoveryStatusEventDelay);
					onPasswordRecoverySuccess?.Invoke();
				}
			}

			// Cleared after either branch, so the next ResetPassword call can send again.
			_passwordRecoveryRequestRoutine = null;
			submitButton.interactable = true;
		}
	}
}
