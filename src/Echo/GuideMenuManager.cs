/*
 * Menu manager for guide pages that, after the base toggles, also shows or hides the session id
 * element for each page.
 */
using UnityEngine;

namespace Echo
{
	public class GuideMenuManager : MenuManager<GuideMenuPage>
	{
		#region Fadeable Items

		[Header("Fadeable Elements")]
		[SerializeField] private FadeableElement sessionId;

		#endregion

		protected override void FadeComponents(int index)
		{
			base.FadeComponents(index);

			sessionId?.Toggle(menuPages[index].showSessionId);
		}
	}
}
