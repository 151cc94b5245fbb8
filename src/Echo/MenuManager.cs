/*
 * Generic page navigator. It keeps an array of pages, opens one at a time with a fade, and records
 * a history of visited page indices so PreviousPage can step back. Every open goes through
 * OpenPageInternal, which validates the index, trims the history, closes every other page, applies
 * the page's visibility flags to the shared header elements and updates the back button. Callers
 * may install one exit-condition check, which can interrupt navigation with a popup, and one
 * override that replaces PreviousPage entirely. Start must run before any page is opened, because
 * it creates the history list.
 */
using Echo.Shared;
using System;
using System.Collections.Generic;
using System.Linq;
using OpenUtility.Data;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Localization;
using UnityEngine.UI;

namespace Echo
{
	public class MenuManager<T> : MenuManagerBase where T : MenuPage
	{
		[Header("Body Objects")]
		[SerializeField] protected T[] menuPages;

		/// <summary>
		/// -1 means no page is open yet, so the first OpenPageInternal call adds nothing to the
		/// history.
		/// </summary>
		[SerializeField] protected int currentMenuPage = -1;

		#region Toggleable Page Elements

		[Header("Toggleable Page Elements")]
		[SerializeField] protected FadeableElement headerLogo;
		[SerializeField] protected FadeableElement menuButton;
		[SerializeField] protected FadeableElement navigationButtons;
		[SerializeField] protected FadeableElement offlineIndicator;
		[SerializeField] protected FadeableElement organisationLogo;
		[SerializeField] protected FadeableElement userProfile;
		[SerializeField] protected FadeableElement echoMainTitle;
		[SerializeField] protected FadeableElement background;
		public ExploreLocalSessionLoadingScreen loadingScreen;

		#endregion

		#region Localization Strings

		[Header("Localization Strings")]
		[SerializeField] private LocalizedString _popupLogoutTitle;
		[SerializeField] private LocalizedString _popupLogoutText;
		[SerializeField] private LocalizedString _popupQuitTitle;
		[SerializeField] private LocalizedString _popupQuitText;

		#endregion

		#region Event Handlers

		[Header("Events")]
		[SerializeField] protected UnityEvent onBackEvent;

		#endregion

		#region Navigation

		[Header("Navigation")]
		[SerializeField] private Button _backButton;
		[SerializeField] private Button _forwardButton;

		#endregion

		/// <summary>
		/// Only one check and one override are held; adding another replaces the previous one.
		/// </summary>
		private Func<MenuExitConditionData> _exitConditionCheck;
		private Action _previousPageOverride;

		/// <summary>
		/// Tracks the navigation sequence as pages are opened. Allows for distinguishing between 
		/// different paths that might lead to the same destination page.
		/// </summary>
		private List<int> _pageHistory;

		/// <summary>
		/// Set to the page count in Start; once the history grows beyond it, the oldest entry is
		/// dropped from the front.
		/// </summary>
		private int _maxPageHistoryLength;

		/// <summary>
		/// Opens page 0 at start, and that open goes through the exit-condition check like any
		/// other.
		/// </summary>
		protected virtual void Start()
		{
			_maxPageHistoryLength = menuPages.Length;
			_pageHistory = new List<int>(_maxPageHistoryLength + 1);

			OpenPage(0);
		}

		public virtual void RequestBack()
		{
			defaultPopup.OpenWithLocalizedText(_popupLogoutTitle, _popupLogoutText);
			defaultPopup.onButtonConfirm += ConfirmBack;
		}

		protected virtual void ConfirmBack()
		{
			onReturnHome?.Invoke();
			onBackEvent?.Invoke();
		}

		public void OpenPage(int pageIndex)
		{
			// When the check refuses the exit, the requested page opens only after the user
			// confirms the popup, and the check is not run again on confirm.
			if (GotStoppedByExitCondition(out MenuExitConditionData data))
			{
				defaultPopup.OpenWithLocalizedText(data.popupTitle, data.popupText);
				defaultPopup.onButtonConfirm += () => OpenPageInternal(pageIndex);
				return;
			}

			OpenPageInternal(pageIndex);
		}

		/// <summary>
		/// Opens a specific page within the menu system by its name.
		/// </summary>
		/// <param name="pageName">The name of the page to be opened.</param>
		public void OpenPageByName(string pageName)
		{
			// Linear search by GameObject name; if names repeat, the first match wins, and an
			// unknown name is only logged.
			var page = -1;
			for (int i = 0; i < menuPages.Length; i++)
			{
				if (menuPages[i].name == pageName)
				{
					page = i;
					break;
				}
			}

			if (page == -1)
			{
				Debug.Log("Page not found: " + pageName);
				return;
			}

			OpenPage(page);
		}

		/// <summary>
		/// Opens the next index; on the last page, OpenPageInternal rejects the out-of-range index
		/// with a warning.
		/// </summary>
		public void NextPage()
		{
			if (menuPages.Length > currentMenuPage)
			{
				OpenPage(currentMenuPage + 1);
			}
		}

		public void PreviousPage()
		{
			// Pops history entries from the newest end, discarding any entry at or after the
			// current index and any page marked skipPageOnBack, until one qualifies. Example: with
			// history [0, 1, 2] on page 3 and page 2 skipped, it pops 2 and then opens 1.
			// OpenPageInternal then keeps [0] and records page 3, giving [0, 3].
			void Open()
			{
				while (_pageHistory.Count > 0)
				{
					var previousPage = _pageHistory[_pageHistory.Count - 1];
					_pageHistory.RemoveAt(_pageHistory.Count - 1);

					// If we find a page that is before the current page and it doesn't have skipPageOnBack set to true then we open it
					if (previousPage < currentMenuPage &&
					    !menuPages[previousPage].GetComponent<MenuPage>().skipPageOnBack)
					{
						onPageBack?.Invoke();
						OpenPageInternal(previousPage);
						return;
					}
				}

				Debug.Log("No valid previous page found.");
			}

			// An installed override fully replaces both the history walk and the exit check.
			if (_previousPageOverride != null)
			{
				_previousPageOverride();
				return;
			}

			// As in OpenPage, a refused exit defers the history walk until the popup is confirmed.
			if (GotStoppedByExitCondition(out MenuExitConditionData data))
			{
				defaultPopup.OpenWithLocalizedText(data.popupTitle, data.popupText);
				defaultPopup.onButtonConfirm += Open;
				return;
			}

			Open();
		}

		private void OpenPageInternal(int pageIndex)
		{
			// Both guards return before any state changes: indices outside 0 to Length-1, and
			// requests for the page already open.
			if (pageIndex < 0 || pageIndex >= menuPages.Length)
			{
				Debug.LogWarning($"Invalid page index detected: {pageIndex}. Must be between 0 and {menuPages.Length - 1}.");
				return;
			}

			if (pageIndex == currentMenuPage)
			{
				Debug.Log("Transitioning to the same page: " + menuPages[pageIndex].name + ". No action taken.");
				return;
			}

			// Clear Forward History
			_pageHistory.RemoveAll(page => page >= pageIndex);

			// History entries at or above the target were removed just before this point. The page
			// being left is then appended even if its index is higher: history [0, 2] on page 4,
			// opening page 1, becomes [0, 4]. The list capacity is the page count plus one, which
			// covers the moment before the oldest entry is trimmed.
			if (currentMenuPage != pageIndex && currentMenuPage >= 0)
			{
				_pageHistory.Add(currentMenuPage);
				if (_pageHistory.Count > _maxPageHistoryLength)
				{
					_pageHistory.RemoveAt(0);
				}
			}

			if (currentMenuPage != -1)
			{
				Debug.Log("Transitioning from page " + menuPages[currentMenuPage].name + " to page " + menuPages[pageIndex].name);
			}
			
			// Set before the loop, so FadeComponents and later navigation read the new page.
			currentMenuPage = pageIndex;

			// Open and Close each return at once when the page's isOpen flag already matches, so
			// pages that are fully closed are not touched again.
			for (int i = 0; i < menuPages.Length; i++)
			{
				if (i == pageIndex)
				{
					menuPages[i].Open(false);
					FadeComponents(i);
				}
				else
				{
					menuPages[i].Close(false);
				}
			}

			// The back button is enabled only if some history entry lies below the new page and is
			// not marked skipPageOnBack, which is the same rule PreviousPage applies.
			if (_backButton != null)
			{
				if (_pageHistory.Count == 0)
				{
					_backButton.interactable = false;
				}
				else
				{
					// Check if there are any valid pages to go back to
					var hasValidPageToGoBackTo = _pageHistory
						.Where(index => index < pageIndex)
						.Any(index => !menuPages[index].skipPageOnBack);

					_backButton.interactable = hasValidPageToGoBackTo;
				}
			}
		}

		/// <summary>
		/// To be overridden by derived classes to customize the visibility and behavior of specific UI components
		/// based on the active page index.
		/// </summary>
		/// <param name="index">The index of the currently displayed page.</param>
		protected virtual void FadeComponents(int index)
		{
			headerLogo?.Toggle(menuPages[index].showHeaderLogo);
			menuButton?.Toggle(menuPages[index].showMenuButton);
			navigationButtons?.Toggle(menuPages[index].showNavigationButtons);
			offlineIndicator?.Toggle(menuPages[index].showOfflineIndicator);
			organisationLogo?.Toggle(menuPages[index].showOrganisationLogo);
			userProfile?.Toggle(menuPages[index].showUserProfile);
			echoMainTitle?.Toggle(menuPages[index].showEchoMainTitle);
			background?.Toggle(menuPages[index].showBackground);
		}

		/// <summary>
		/// Does nothing without an organisation logo element; otherwise it requests the current
		/// user's logo image and applies it in the callback.
		/// </summary>
		public void GetOrganisationLogoImage()
		{
			if (organisationLogo == null)
			{
				return;
			}

			var user = EchoApp.GetSharedSystem<AuthenticationSystem>(false).currentUser;
			var imageFileSystem = EchoApp.GetSharedSystem<ImageFileSystem>(false);
			imageFileSystem.DownloadImage(user, ImageType.LogoImage, "logo.png", OnDownloadedOrganisationLogoImage);
		}

		/// <summary>
		/// A null texture disables the Image; a valid one re-enables it and is converted into its
		/// sprite.
		/// </summary>
		private void OnDownloadedOrganisationLogoImage(Texture2D texture)
		{
			var organisationLogoImage = organisationLogo.GetComponent<Image>();
			if (texture == null)
			{
				organisationLogoImage.enabled = false;
				return;
			}

			organisationLogoImage.enabled = true;
			var sprite = TextureUtility.TextureToSprite(texture);
			organisationLogo.GetComponent<Image>().sprite = sprite;
		}

		public void AddPreviousPageOverride(Action onBack)
		{
			_previousPageOverride = onBack;
		}

		public void ResetPreviousPageOverride()
		{
			_previousPageOverride = null;
		}

		public void AddExitConditionCheck(Func<MenuExitConditionData> function)
		{
			_exitConditionCheck = function;
		}

		public void ResetExitConditionCheck()
		{
			_exitConditionCheck = null;
		}

		/// <summary>
		/// Quitting waits for the popup's confirm button.
		/// </summary>
		public virtual void RequestQuit()
		{
			defaultPopup.OpenWithLocalizedText(_popupQuitTitle, _popupQuitText);
			defaultPopup.onButtonConfirm += ConfirmQuit;
		}

		public virtual void RequestTryAgain()
		{
			OpenPageByName("[Login]");
		}

		/// <summary>
		/// Checks if there're any exit conditions to stop the player from exiting the menu.
		/// </summary>
		/// <param name="data">The data of the exit condition.</param>
		/// <returns>Returns true when a method preventing the exit has been added, returns false otherwise.</returns>
		private bool GotStoppedByExitCondition(out MenuExitConditionData data)
		{
			// data is reset to its defaults (canExit false) before the null check, but false is
			// returned in that case, so callers ignore it.
			data = new MenuExitConditionData();
			if (_exitConditionCheck == null)
			{
				return false;
			}

			data = _exitConditionCheck();
			return !data.canExit;
		}

		/// <summary>
		/// Application.Quit has no effect in the editor, so this only ends player builds.
		/// </summary>
		protected void ConfirmQuit()
		{
			Debug.Log("Quitting EchoGuide");
			Application.Quit();
		}
	}
}
