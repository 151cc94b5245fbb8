/*
 * Menu manager for the explore flow. It returns to the page named "[Login]" when the shared
 * activity object reports inactivity while a user is logged in, and it hides the user profile on
 * logout. In VR it skips the confirmation popups for back and quit. Both event subscriptions are
 * made in OnEnable and removed in OnDisable, so they only fire while the manager is enabled.
 */
using Echo.Auth;
using Echo.Shared;
using OpenUtility.Data;
using UnityEngine;
using UnityEngine.Localization;

namespace Echo
{
	public class ExploreMenuManager : MenuManager<ExploreMenuPage>
	{
		#region Localization Strings

		[Header("Localization Strings")]
		[SerializeField] private LocalizedString _popupLeaveSessionTitle;
		[SerializeField] private LocalizedString _popupLeaveSessionText;

		#endregion

		#region Scene References

		[Header("Scene References")]
		[SerializeField] private Auth0LoginManager _loginManager;

		#endregion

		#region Project References

		[Header("Project References")]
		[SerializeField] private ScriptableGameObject _activityManager;
	
		#endregion
	
		private void OnEnable()
		{
			ListenForInactivity();
			EchoExplore.authentication.LoggedOut += OnLoggedOut;
		}

		private void OnDisable()
		{
			StopListeningForInactivity();
			EchoExplore.authentication.LoggedOut -= OnLoggedOut;
		}

		/// <summary>
		/// Outside VR, the leave-session popup confirms through ConfirmBack, which also closes the
		/// popup.
		/// </summary>
		public override void RequestBack()
		{
			// Skip popup in VR and immediately log out
			if (EchoExplore.CurrentExploreMode == ExploreMode.VR)
			{
				ConfirmBack();
				return;
			}

			defaultPopup.OpenWithLocalizedText(_popupLeaveSessionTitle, _popupLeaveSessionText);
			defaultPopup.onButtonConfirm += ConfirmBack;
		}

		public override void RequestQuit()
		{
			if (EchoExplore.CurrentExploreMode == ExploreMode.VR)
			{
				ConfirmQuit();
				return;
			}

			base.RequestQuit();
		}

		/// <summary>
		/// Runs the base return-home and back events first; the popup is closed only outside VR,
		/// because in VR none was opened.
		/// </summary>
		protected override void ConfirmBack()
		{
			base.ConfirmBack();
			if (EchoExplore.CurrentExploreMode != ExploreMode.VR)
			{
				defaultPopup.Close();
			}
		}

		public override void RequestTryAgain()
		{
			OpenPageByName("[Login]");
		}

		public void ToggleUserProfile(bool value)
		{
			userProfile?.Toggle(value);
		}

		/// <summary>
		/// Toggles the same elements as the base method except the organisation logo, which this
		/// override leaves as it is.
		/// </summary>
		protected override void FadeComponents(int index)
		{
			headerLogo?.Toggle(menuPages[index].showHeaderLogo);
			menuButton?.Toggle(menuPages[index].showMenuButton);
			navigationButtons?.Toggle(menuPages[index].showNavigationButtons);
			echoMainTitle?.Toggle(menuPages[index].showEchoMainTitle);
			offlineIndicator?.Toggle(menuPages[index].showOfflineIndicator);
			background?.Toggle(menuPages[index].showBackground);
			userProfile?.Toggle(menuPages[index].showUserProfile);
		}

		private void ListenForInactivity()
		{
			// Without a UserActivityManager on the referenced object, inactivity is never
			// reported, so the manager only warns and carries on.
			if (!_activityManager.TryGetComponent(out UserActivityManager activityManager))
			{
				Debug.LogWarning($"Could not find {nameof(UserActivityManager)} component on {_activityManager.name}. User inactivity will not be detected.");
				return;
			}
			
			activityManager.InactivityDetected += OnUserInactivityDetected;
		}

		private void StopListeningForInactivity()
		{
			if (!_activityManager.TryGetComponent(out UserActivityManager activityManager))
			{
				return;
			}
			
			activityManager.InactivityDetected -= OnUserInactivityDetected;
		}
		
		/// <summary>
		/// Ignored unless logged in, or when the current page is already "[Login]"; the -1 check
		/// avoids indexing the array before any page has been opened.
		/// </summary>
		private void OnUserInactivityDetected()
		{
			if (_loginManager.LoginState != LoginState.stateLoggedIn)
			{
				return;
			}

			if (currentMenuPage != -1 && menuPages[currentMenuPage].name == "[Login]")
			{
				return;
			}

			OpenPageByName("[Login]");
		}
		
		private void OnLoggedOut()
		{
			ToggleUserProfile(false);
		}
	}
}
