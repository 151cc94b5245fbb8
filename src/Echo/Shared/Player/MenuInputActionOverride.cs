/*
 * Hands the serialized InputAction to the local player's desktop controller as its menu action
 * once scenario data arrives, unless the platform reports the guide app, and asks the controller
 * to reset its menu action when destroyed. ScenarioLoaded stores the platform provider, and
 * ScenarioDataProvided stores scenario data and then triggers the override. Without an earlier
 * ScenarioLoaded the app-type check passes. The controller is found once on the tagged Player
 * object, inactive children included, and then cached.
 */
using Echo.Scenario;
using UnityEngine;
using UnityEngine.InputSystem;
namespace Echo.Shared.Player
{
	public class MenuInputActionOverride : MonoBehaviour
	{
		[SerializeField]
		private InputAction _inputAction;

		private IDesktopPlayerController _playerController;

		private IPlatformDataProvider _platformDataProvider;

		private IScenarioDataProvider _scenarioDataProvider;

		private void Awake()
		{
			SharedCallbacks.ScenarioLoaded += OnScenarioLoaded;
			SharedCallbacks.ScenarioDataProvided += OnScenarioDataProvided;
		}

		private void OnDestroy()
		{
			SharedCallbacks.ScenarioLoaded -= OnScenarioLoaded;
			SharedCallbacks.ScenarioDataProvided -= OnScenarioDataProvided;
			// The reset is skipped when no controller was ever found.
			if (!(_playerController == null))
			{
				_playerController.ResetMenuAction();
			}
		}

		private void OnScenarioLoaded(IPlatformDataProvider platformDataProvider)
		{
			_platformDataProvider = platformDataProvider;
		}

		private void OnScenarioDataProvided(IScenarioDataProvider scenarioDataProvider)
		{
			_scenarioDataProvider = scenarioDataProvider;
			Override();
		}

		public void Override()
		{
			// && short-circuits, so the guide app never looks up a controller.
			if (_platformDataProvider?.GetAppType() != EchoAppType.GUIDE && Initialize())
			{
				Debug.Log("[" + "DesktopPlayerControlsOverride" + "] Overriding menu action with " + _inputAction.name + ".");
				_playerController.OverrideMenuAction(_inputAction);
			}
		}

		private bool Initialize()
		{
			if (_playerController != null)
			{
				return true;
			}
			// actorNumber is only used in the warning, yet reading it requires scenario data to
			// have been provided whenever no controller is cached.
			int actorNumber = _scenarioDataProvider.GetPlayerData().actorNumber;
			_playerController = TaggedGameObjects.Player.GetComponentInChildren<IDesktopPlayerController>(includeInactive: true);
			bool foundController = _playerController != null;
			if (!foundController)
			{
				Debug.LogWarning($"Could not find player controller of actor number {actorNumber} on menu input action override.");
			}
			return foundController;
		}
	}
}
