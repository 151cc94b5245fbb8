using UnityEngine;

namespace Echo
{
	/// <summary>
	/// A UI element that is shown and hidden by fading the alpha of its <see cref="CanvasGroup"/>.
	/// The element's GameObject is deactivated once it has been hidden.
	/// </summary>
	[RequireComponent(typeof(CanvasGroup))]
	public class FadeableElement : MonoBehaviour
	{
		[Header("Visibility Settings")]
		[SerializeField] private float fadeDuration = 0.25f;

		private CanvasGroup _canvasGroup;
		private bool _isFadingOut;

		/// <summary>
		/// True while the element is shown or fading in.
		/// </summary>
		public bool IsEnabled => gameObject.activeSelf && !_isFadingOut;

		private CanvasGroup CanvasGroup
		{
			get
			{
				if (_canvasGroup == null)
				{
					_canvasGroup = GetComponent<CanvasGroup>();
				}

				return _canvasGroup;
			}
		}

		public void Toggle(bool show, bool instant = false)
		{
			if (show)
			{
				Enable(!instant);
			}
			else
			{
				Disable(!instant);
			}
		}

		public void Enable(bool fade = true)
		{
			LeanTween.cancel(gameObject);
			_isFadingOut = false;

			if (!fade)
			{
				CanvasGroup.alpha = 1;
				gameObject.SetActive(true);
				return;
			}

			if (!gameObject.activeSelf)
			{
				CanvasGroup.alpha = 0;
				gameObject.SetActive(true);
			}

			LeanTween.alphaCanvas(CanvasGroup, 1, fadeDuration);
		}

		public void Disable(bool fade = true)
		{
			LeanTween.cancel(gameObject);

			if (!fade)
			{
				CanvasGroup.alpha = 0;
				Deactivate();
				return;
			}

			_isFadingOut = true;
			LeanTween.alphaCanvas(CanvasGroup, 0, fadeDuration).setOnComplete(Deactivate);
		}

		private void Deactivate()
		{
			_isFadingOut = false;
			gameObject.SetActive(false);
		}
	}
}
