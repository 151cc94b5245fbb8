using UnityEngine;

namespace Echo.Shared.Player
{
	/// <summary>
	/// A player as the others see it: the transforms of its body and its visibility.
	/// </summary>
	public interface IPlayerProxy
	{
		Transform Head { get; }

		Transform LeftHand { get; }

		Transform RightHand { get; }

		Transform Body { get; }

		int ControllerActorNumber { get; }

		void OverrideVisibility(PlayerVisibility visibility);

		void ResetVisibility();
	}
}
