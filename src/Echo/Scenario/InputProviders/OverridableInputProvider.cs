/*
 * Adds an abstract hook that forces the provider's state to a given value of type T.
 */
using UnityEngine.Events;

namespace Echo.Scenario.InputProviders
{
    public abstract class OverridableInputProvider<T> : ParameterInputProvider
    {
        public abstract void OverrideState(T newValue);
    }
}
