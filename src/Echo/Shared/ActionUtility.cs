using System;
using System.Linq;

namespace Echo.Shared
{
	/// <summary>
	/// Overly modified action.
	/// Can be used to delegate onlyonce functions and other crazy things.
	/// </summary>
	public static class ActionUtility
	{
		/// <summary>
		/// Combines two typed actions to complement each other.
		/// </summary>
		/// <typeparam name="T">The type which the actions get invoked with.</typeparam>
		/// <param name="first">The first action. Can be null.</param>
		/// <param name="second">The second action. Can be null.</param>
		/// <returns>A new action which is composed of two given actions.</returns>
		public static Action<T> Combine<T>(Action<T> first, Action<T> second) =>
			(Action<T>)Delegate.Combine(first, second);

		/// <summary>
		/// Adds a typed action to the first position of an action list.
		/// </summary>
		/// <param name="source">The source action list. This can be null.</param>
		/// <param name="actionToAdd">The action you like to add to the first position.</param>
		/// <typeparam name="T">The type which to use as action type.</typeparam>
		/// <returns>The new action list with the added action.</returns>
		/// <exception cref="ArgumentNullException">Raised when the new action is null.</exception>
		public static Action<T> AddFirst<T>(this Action<T> source, Action<T> actionToAdd)
		{
			if (actionToAdd is null)
			{
				throw new ArgumentNullException(nameof(actionToAdd));
			}

			// The added action runs first: with source s and added a, invoking runs a, then s.
			return source is null ? actionToAdd : (Action<T>)Delegate.Combine(actionToAdd, source);
		}

		/// <summary>
		/// Condenses an action list to an empty action list.
		/// Is condenses a one time used action lists for example with
		/// system actions which would otherwise invoke the same action multiple times.
		/// </summary>
		/// <param name="action">The referenced action list.</param>
		public static void InvokeKeepingNewSubscribers(ref Action action)
		{
			// Null means no subscribers, so nothing runs and the field stays null.
			if (action is null)
			{
				return;
			}

			// Counted before invoking so subscribers that handlers add during the call can be told
			// apart.
			var prevNo = action.GetInvocationList().Length;
			action();

			// A handler may have cleared the field through the ref.
			if (action is null)
			{
				return;
			}

			var curNo = action.GetInvocationList().Length;
			if (curNo > prevNo)
			{
				var delegateChanges = curNo - prevNo;
				// Combining appends, so new subscribers sit past the old count: 3 before and 5
				// after keeps entries 3 and 4.
				var newComponents = action.GetInvocationList()
					.Skip(prevNo)
					.Take(delegateChanges)
					.ToArray();

				// Everything just invoked is dropped; only the new subscribers remain for the next
				// invoke.
				action = null;

				foreach (var subscriber in newComponents)
				{
					action += subscriber as Action;
				}
			}
			else
			{
				action = null;
			}
		}
	}
}
