/*
 * Base for input components: it flags whether the latest input was physical (true until set
 * otherwise), lists its input objects (its own GameObject unless overridden) and offers an empty
 * reinitialize hook.
 */
using Echo.Shared;

using UnityEngine;
using UnityEngine.Events;


namespace Echo.Scenario.InputProviders
{
    public abstract class ParameterInputProvider : MonoBehaviour
    {
        public bool IsDrivenByPhysicalInteraction { get; protected set; } = true;

        public virtual GameObject[] InputObjects => new GameObject[]{ gameObject };

        public virtual void OnReInitialize() { }
    }

} 
