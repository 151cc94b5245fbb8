using UnityEngine;

namespace Echo
{
	/// <summary>
	/// Provides a base for decorating menu pages with additional behavior or visual modifications
	/// without modifying the original menu page class. This is typically used to extend the
	/// functionality of menu pages in a more targeted or modular way.
	/// </summary>
	/// <remarks>
	/// Decorators can be applied to menu page instances to introduce specific actions or effects
	/// that are triggered when a page is opened or closed. Use decorators to add features such
	/// as analytics, dynamic content loading, or customized animations.
	/// </remarks>
	public abstract class MenuPageDecorator : MonoBehaviour
	{
		/// <summary>
		/// Invoked when the associated menu page is opened. Override this method to handle custom
		/// behavior when the menu page is displayed.
		/// </summary>
		/// <param name="page">The menu page instance that is being opened.</param>
		public abstract void OnPageOpen(MenuPage page);

		/// <summary>
		/// Invoked when the associated menu page is closed. Override this method to handle custom
		/// cleanup or to perform actions when the menu page is hidden or removed.
		/// </summary>
		/// <param name="page">The menu page instance that is being closed.</param>
		public abstract void OnPageClose(MenuPage page);
	}
}
