/*
 * Base class for player controllers that exposes the standalone proxy as the player's IPlayerProxy
 * and routes SharedCallbacks.ScenarioReset to the overridable OnScenarioReset while the component
 * exists.
 */
using Echo.Scenario;
using UnityEngine;
namespace Echo.Shared.Player
{
	public class SharedPlayerController : MonoBehaviour
	{
		[Header("Standalone")]
		[SerializeField]
		private StandalonePlayerProxy _standaloneProxy;

		public IPlayerProxy Proxy => _standaloneProxy;

		protected virtual void Awake()
		{
			SharedCallbacks.ScenarioReset += OnScenarioReset;
		}

		/// <summary>
		/// Subclasses that override Awake or OnDestroy must call base to keep this subscription
		/// balanced.
		/// </summary>
		protected virtual void OnDestroy()
		{
			SharedCallbacks.ScenarioReset -= OnScenarioReset;
		}

		protected virtual void OnScenarioReset(IScenarioDataProvider dataProvider)
		{
		}
	}
}
