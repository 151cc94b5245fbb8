/*
 * Replaces the local player's desktop control scheme with the serialized _controls once scenario
 * data arrives, unless the platform reports the guide app, and asks the controller to restore its
 * own scheme when this component is destroyed. ScenarioLoaded stores the platform provider, and
 * ScenarioDataProvided stores the scenario provider and then applies the override. If
 * ScenarioLoaded has not fired first, the null-conditional app-type check passes and the override
 * is applied. The player controller is looked up once on the tagged Player object and then cached.
 */
using Echo.Scenario;
using UnityEngine;
namespace Echo.Shared.Player
{
	public class DesktopPlayerControlsOverride : MonoBehaviour
	{
		[Header("Options")]
		[SerializeField]
		private DesktopPlayerControls _controls;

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
			// Only a controller that was actually found is reset, so destroying this before any
			// scenario data arrived does nothing to the player.
			if (!(_playerController == null))
			{
				_playerController.ResetDesktopControls();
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
			// && short-circuits, so no controller lookup happens at all for the guide app.
			if (_platformDataProvider?.GetAppType() != EchoAppType.GUIDE && Initialize())
			{
				Debug.Log($"[{"DesktopPlayerControlsOverride"}] Overriding desktop controls with {_controls}.");
				_playerController.OverrideDesktopControls(_controls);
			}
		}

		private bool Initialize()
		{
			if (_playerController != null)
			{
				return true;
			}
			// actorNumber only feeds the warning text, but reading it dereferences
			// _scenarioDataProvider, so Override needs scenario data to have been provided
			// whenever no controller is cached yet.
			int actorNumber = _scenarioDataProvider.GetPlayerData().actorNumber;
			// Takes the first IDesktopPlayerController on the Player object or any child, inactive
			// ones included; if none is found the field stays null and the lookup repeats on the
			// next Override.
			_playerController = TaggedGameObjects.Player.GetComponentInChildren<IDesktopPlayerController>(includeInactive: true);
			bool foundController = _playerController != null;
			if (!foundController)
			{
				Debug.LogWarning($"Could not find player controller of actor number {actorNumber} on  desktop player controls override.");
			}
			return foundController;
		}
	}
}
