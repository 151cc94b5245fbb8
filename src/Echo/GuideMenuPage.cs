/*
 * Guide page whose extra showSessionId flag is read by GuideMenuManager.FadeComponents.
 */
using UnityEngine;

namespace Echo
{
	public class GuideMenuPage : MenuPage
	{
		#region Application page elements

		[Header("Application Page Elements")]
		public bool showSessionId;

		#endregion
	}
}
