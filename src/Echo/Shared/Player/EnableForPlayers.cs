/*
 * Shows or hides a game object (this one unless another is assigned) when scenario data arrives,
 * depending on whether the local player's numberInRoom is listed in _playerNumbers. The check runs
 * on each ScenarioDataProvided event, so the object keeps its inspector state until the first one.
 */
using System;
using Echo.Scenario;
using UnityEngine;
namespace Echo.Shared.Player
{
	public class EnableForPlayers : MonoBehaviour
	{
		[Header("Optional")]
		[SerializeField]
		[Tooltip("The game object to be enabled for the specified players. If null uses this game object.")]
		private GameObject _gameObjectToEnable;

		[Header("Settings")]
		[SerializeField]
		[Range(1f, 7f)]
		[Tooltip("The player numbers that should be enabled for (Includes Guide as player 1).")]
		private int[] _playerNumbers = new int[1] { 1 };

		private void Awake()
		{
			SharedCallbacks.ScenarioDataProvided += OnScenarioDataProvided;
		}

		private void OnDestroy()
		{
			SharedCallbacks.ScenarioDataProvided -= OnScenarioDataProvided;
		}

		private void OnScenarioDataProvided(IScenarioDataProvider scenarioDataProvider)
		{
			GameObject gameObject = ((_gameObjectToEnable == null) ? base.gameObject : _gameObjectToEnable);
			ScenarioPlayerData playerData = scenarioDataProvider.GetPlayerData();
			// An empty array hides the object for every player, and duplicate numbers change
			// nothing.
			bool active = Array.Exists(_playerNumbers, (int number) => number == playerData.numberInRoom);
			gameObject.SetActive(active);
		}
	}
}
