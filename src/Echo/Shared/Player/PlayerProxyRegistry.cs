/*
 * Keeps a static list of player proxies and looks one up by its controller's actor number.
 */
using System.Collections.Generic;
namespace Echo.Shared.Player
{
	public static class PlayerProxyRegistry
	{
		private static readonly List<IPlayerProxy> proxies = new List<IPlayerProxy>();

		public static void Register(IPlayerProxy proxy)
		{
			proxies.Add(proxy);
		}

		public static void Unregister(IPlayerProxy proxy)
		{
			proxies.Remove(proxy);
		}

		public static IPlayerProxy Find(int actorNumber)
		{
			// Linear search that returns the first match or null; repeated registrations stay in
			// the list, and Unregister removes only the first occurrence.
			foreach (IPlayerProxy proxy in proxies)
			{
				if (proxy.ControllerActorNumber == actorNumber)
				{
					return proxy;
				}
			}
			return null;
		}
	}
}
