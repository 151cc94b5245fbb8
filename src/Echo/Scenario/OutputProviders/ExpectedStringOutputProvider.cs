/*
 * Base for components that react to a string parameter. On each value change it checks the current
 * value against the configured list and passes the match result to the subclass.
 */
using System.Linq;
using UnityEngine;

namespace Echo.Scenario.OutputProviders
{
	public abstract class ExpectedStringOutputProvider : ParameterOutputProvider<StringInstance>
	{
		[Header("Settings")]
		[SerializeField]
		private string[] _expectedValues;
		
		protected override void OnInstanceValueChanged(StringInstance instance, ChangeType type)
		{
			var currentValue = instance.currentValue;
			// This is an exact, case-sensitive string match, and an empty list never matches.
			var wasExpected = _expectedValues.Contains(currentValue);
			OnNewValueCompared(wasExpected);
		}

		protected abstract void OnNewValueCompared(bool wasExpected);
	}
}
