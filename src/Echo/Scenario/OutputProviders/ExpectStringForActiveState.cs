/*
 * Drives an object's active state from whether a string parameter matches an expected value. A
 * GameObject is activated or deactivated, a MonoBehaviour is enabled or disabled, and any other
 * assigned type only logs a warning. With no target assigned, it toggles its own GameObject.
 */
using Echo.Shared;
using UnityEngine;

namespace Echo.Scenario.OutputProviders
{
	public class ExpectStringForActiveState : ExpectedStringOutputProvider
	{
		[SerializeField]
		[Tooltip("If set, sets active state of target object based on expected value. Supports MonoBehaviour/GameObject. Otherwise, sets active state of game object.")]
		private Optional<Object> _target;
		
		protected override void OnNewValueCompared(bool wasExpected)
		{
			var target = _target.HasValue ? _target.Value : gameObject;
			SetObjectState(target, wasExpected);
		}

		private void SetObjectState(Object target, bool state)
		{
			switch (target)
			{
				case GameObject gameObject:
					gameObject.SetActive(state);
					break;
				case MonoBehaviour monoBehaviour:
					monoBehaviour.enabled = state;
					break;
				default:
					Debug.LogWarning($"Type '{target.GetType()}' is not supported for {nameof(ExpectStringForActiveState)}.");
					break;
			}
		}
	}
}
