/*
 * Asks the player controller to disable collision when a scenario loads and to enable it again
 * when this component is destroyed. The IPlayerController is looked up on the tagged Player object
 * on first use and cached after that.
 */
using UnityEngine;
namespace Echo.Shared.Player
{
	public class PlayerCollisionDisabler : MonoBehaviour
	{
		private IPlayerController _playerController;

		private void Awake()
		{
			SharedCallbacks.ScenarioLoaded += OnScenarioLoaded;
		}

		private void OnDestroy()
		{
			SharedCallbacks.ScenarioLoaded -= OnScenarioLoaded;
			// The null-conditional skips re-enabling when no controller was ever found.
			_playerController?.EnableCollision(true);
		}

		private void OnScenarioLoaded(IPlatformDataProvider dataProvider)
		{
			Activate();
		}

		public void Activate()
		{
			if (Initialize())
			{
				Debug.Log("[" + "PlayerCollisionDisabler" + "] Disabling collision.");
				_playerController.EnableCollision(false);
			}
		}

		private bool Initialize()
		{
			if (_playerController != null)
			{
				return true;
			}
			// A failed lookup leaves the field null, so the next Activate searches again.
			_playerController = TaggedGameObjects.Player.GetComponent<IPlayerController>(true);
			bool foundController = _playerController != null;
			if (!foundController)
			{
				Debug.LogWarning("Could not find a player controller.");
			}
			return foundController;
		}
	}
}
