using UnityEngine;
namespace Echo.Shared.Player
{
	/// <summary>
	/// The local player, desktop or VR: its camera, its proxy and its placement.
	/// </summary>
	public interface IPlayerController
	{
		Camera PlayerCamera { get; }

		IPlayerProxy Proxy { get; }

		void SetPositionAndRotation(Vector3 position, Quaternion rotation);

		void ResetFromScenarioReload();

		void EnableCollision(bool value);
	}
}
