/*
 * Carries a change in one float parameter over to a target float parameter, but only when every
 * listed condition holds and the target is not mid-change. The change is measured as a fraction of
 * the source's range, rescaled to the target's range and weighted by an influencer parameter that
 * can amplify, cancel or invert it.
 */
using UnityEngine;

namespace Echo.Scenario.OutputProviders
{
	public class FloatParameterSynchronizer : ParameterOutputProvider<FloatInstance>
	{
		[Header("References")]
		[SerializeField]
		private ParameterComponent<FloatInstance> _target;
		[SerializeField]
		private ParameterComponent<FloatInstance> _influencer;
		[SerializeField]
		private ParameterConditionReference[] _conditions;

		protected override void OnInstanceValueChanged(FloatInstance instance, ChangeType type)
		{
			// Only synchronize when all conditions are met.
			for (var i = 0; i < _conditions.Length; i++)
			{
				if (!_conditions[i].IsTrue())
				{
					return;
				}
			}

			var targetInstance = _target.Instance;
			
			// Don't update if target is currently busy changing value.
			if (targetInstance.IsBusyActing)
			{
				return;
			}
			
			var percentageChange = CalculateChangePercentage(instance);
			var targetRange = Mathf.Abs(targetInstance.maxValue - targetInstance.minValue);
			var normalizedValue = CalculateNormalizedValue(_influencer.Instance);
			// Example: a source with range 0..100 moving from 20 to 30 gives 0.1, and a target
			// range of 0..50 turns that into 5. An influencer at its maximum maps to 1 (+5), at
			// its midpoint to 0 (no change) and at its minimum to -1 (-5).
			var unscaledProgressValue = percentageChange * targetRange * normalizedValue;
			if (unscaledProgressValue != 0)
			{
				targetInstance.LoadValue(new Newtonsoft.Json.Linq.JValue(targetInstance.currentValue + unscaledProgressValue), ChangeType.SCENARIO_VALUE);
			}
		}

		private float CalculateChangePercentage(FloatInstance instance)
		{
			var newValue = instance.currentValue;
			var oldValue = (float)instance.GetLastValueAfterEvaluation().Value;
			// The old value is the one stored at the last evaluation, so the fraction covers the
			// change since then. Abs on the range leaves the sign set by the value change alone.
			return (newValue - oldValue) / Mathf.Abs(instance.maxValue - instance.minValue);
		}

		private float CalculateNormalizedValue(FloatInstance instance)
		{
			var value = instance.currentValue;
			var minValue = instance.minValue;
			var maxValue = instance.maxValue;
			return Map(value, minValue, maxValue, -1f, 1f);
		}
		
		private static float Map(float value, float min, float max, float newMin, float newMax)
		{
			// This is a linear remap. For example, with min 0, max 10, value 5 and a new range of
			// -1..1, (5-0)/10*2-1 gives 0.
			return (value - min) / (max - min) * (newMax - newMin) + newMin;
		}
	}
}
