using Echo.Shared.VR;
using UnityEngine;
namespace Echo.Shared.Player
{
	/// <summary>
	/// The VR player, whose hands touch and point at things.
	/// </summary>
	public interface IVRPlayerController : IPlayerController
	{
		Camera InteractionCamera { get; set; }

		GameObject GetCollidingHandObject();

		VRUIPointer GetUIPointer();
	}
}
