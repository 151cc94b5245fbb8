using UnityEngine;

namespace Echo.Scenario.Extension {
    /// <summary>
    /// Defines a base class for parameter extensions to be scripted on instances of parameters.
    /// </summary>
    public abstract class ParameterExtension : MonoBehaviour { }
}
