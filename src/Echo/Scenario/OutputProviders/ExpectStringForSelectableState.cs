/*
 * Makes a Selectable interactable only while the string parameter holds an expected value. With no
 * target assigned, Awake falls back to a Selectable on the same GameObject.
 */
using Echo.Shared;
using UnityEngine;
using UnityEngine.UI;

namespace Echo.Scenario.OutputProviders
{
	public class ExpectStringForSelectableState : ExpectedStringOutputProvider
	{
		[SerializeField]
		private Optional<Selectable> _target;
		
		protected override void Awake()
		{
			base.Awake();
			if (!_target.HasValue)
			{
				_target = GetComponent<Selectable>();
			}
		}
		
		protected override void OnNewValueCompared(bool wasExpected)
		{
			_target.Value.interactable = wasExpected;
		}
	}
}
