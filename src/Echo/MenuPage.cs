/*
 * A single menu page, faded in and out on its CanvasGroup and told by its manager when to open or
 * close. When a fade completes, it runs every MenuPageDecorator on the same object, sets isOpen
 * and raises its C# and UnityEvent callbacks; after closing, it deactivates its GameObject. The
 * manager reads its visibility flags to show or hide the shared header elements.
 */
using UnityEngine;
using UnityEngine.Events;

namespace Echo
{
	public class MenuPage : MonoBehaviour
	{
		#region Visibility Settings

		[Header("Visibility Settings")]
		public float fadeDuration = 0.25f;

		#endregion

		#region Toggleable Page Elements

		[Header("Toggleable Page Elements")]
		public bool showHeaderLogo;
		public bool showMenuButton;
		public bool showNavigationButtons;
		public bool showOfflineIndicator;
		public bool showOrganisationLogo;
		public bool showUserProfile;
		public bool showEchoMainTitle;
		public bool showBackground;

		#endregion

		#region Navigation Properties

		[Header("Navigation Properties")]
		public bool skipPageOnBack;

		#endregion

		#region Menu Events

		[Header("Menu Events")]
		public UnityEvent onPageOpened;
		public UnityEvent onPageClosed;
		public UnityEvent onPageBack;

		#endregion

		#region References

		[Header("References")]
		[SerializeField] private MenuManagerBase _menuManagerBase;

		#endregion

		public event UnityAction onPageIsOpen;
		public event UnityAction onPageIsClosed;

		protected bool isOpen;
		private MenuPageDecorator[] _decorators;

		/// <summary>
		/// Gets a reference to the menu page manager.
		/// </summary>
		/// <remarks>
		/// This property is useful for scripts that require access to manager-level components or settings
		/// but are not direct children of the manager in the scene hierarchy.
		/// </remarks>
		public MenuManagerBase Manager => _menuManagerBase;

		/// <summary>
		/// Falls back to the nearest parent manager when none is assigned; OnEnable then relies on
		/// a manager having been found.
		/// </summary>
		private void Awake()
		{
			if (_menuManagerBase == null)
			{
				_menuManagerBase = GetComponentInParent<MenuManagerBase>();
			}

			_decorators = GetComponents<MenuPageDecorator>();
		}

		/// <summary>
		/// While the page is enabled, the manager's onPageBack is relayed to this page's
		/// UnityEvent.
		/// </summary>
		protected void OnEnable()
		{
			_menuManagerBase.onPageBack += OnPageBack;
		}

		protected void OnDisable()
		{
			_menuManagerBase.onPageBack -= OnPageBack;
		}

		public void Open(bool instant)
		{
			if (isOpen)
			{
				return;
			}

			// An instant open sets full alpha and reports the page as opened at once, with no
			// tween.
			if (instant)
			{
				GetComponent<CanvasGroup>().alpha = 1;
				gameObject.SetActive(true);

				OnOpened();

				return;
			}

			// An inactive page starts at alpha 0 so the fade is visible. The fade first waits
			// fadeDuration, matching the outgoing page's fade-out, so with 0.25 s it completes 0.5
			// s after the call.
			if (!gameObject.activeInHierarchy)
			{
				GetComponent<CanvasGroup>().alpha = 0;
				gameObject.SetActive(true);
			}

			LeanTween.alphaCanvas(GetComponent<CanvasGroup>(), 1, fadeDuration).setDelay(fadeDuration).setOnComplete(OnOpened);
		}

		public void Close(bool instant)
		{
			if (!isOpen)
			{
				return;
			}

			if (instant)
			{
				GetComponent<CanvasGroup>().alpha = 0;

				OnClosed();

				return;
			}

			// isOpen stays true until the tween completes, and then OnClosed deactivates the
			// object.
			LeanTween.alphaCanvas(GetComponent<CanvasGroup>(), 0, fadeDuration).setOnComplete(OnClosed);
		}

		/// <summary>
		/// Decorators run before isOpen is set and before any event fires.
		/// </summary>
		protected void OnOpened()
		{
			foreach (var decorator in _decorators)
			{
				decorator.OnPageOpen(this);
			}

			Debug.Log(gameObject.name + " Menu page opened");
			isOpen = true;

			onPageIsOpen?.Invoke();
			onPageOpened?.Invoke();
		}

		protected void OnClosed()
		{
			foreach (var decorator in _decorators)
			{
				decorator.OnPageClose(this);
			}

			Debug.Log(gameObject.name + " Menu page closed");
			isOpen = false;

			onPageIsClosed?.Invoke();
			onPageClosed?.Invoke();
			gameObject.SetActive(false);
		}

		protected void OnPageBack()
		{
			onPageBack?.Invoke();
		}
	}
}
