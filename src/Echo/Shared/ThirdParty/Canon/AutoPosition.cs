using Echo.Scenario;
using Newtonsoft.Json.Linq;

namespace Echo.Shared.ThirdParty.Canon
{
    /// <summary>
    /// Base of the automatic positioning rules of a device: decides whether the move that an action asks of a
    /// parameter is blocked by the positions of the other parameters.
    /// </summary>
    public abstract class AutoPosition
    {
        /// <summary>
        /// The parameter that the action moves.
        /// </summary>
        protected ParameterInstance _instance;

        /// <summary>
        /// The action that moves the parameter.
        /// </summary>
        protected ConditionActionData _actionData;

        /// <summary>
        /// The move is blocked; without a parameter to move there is nothing to allow.
        /// </summary>
        public virtual bool IsConstrained => _instance == null;

        /// <summary>
        /// Sets the parameter that the action moves and the action, whose move <see cref="IsConstrained"/> then judges.
        /// </summary>
        public void SetAction(ParameterInstance instance, ConditionActionData actionData)
        {
            _instance = instance;
            _actionData = actionData;
        }

        /// <summary>
        /// How many of the given parameters have completed their move to the value: they rest at it, with no action
        /// running.
        /// </summary>
        protected int CountCompletedValues(FloatInstance instance, JValue value)
        {
            return HasCompletedValue(instance, value) ? 1 : 0;
        }

        protected bool HasCompletedValue(FloatInstance instance, JValue value)
        {
            return instance != null
                && !instance.IsBusyActing
                && ParameterUtility.CompareFloatValues(instance.currentValue, JValueUtility.FloatValue(value), ComparisonOperator.EQUALS);
        }
    }
}
