using UnityEngine;

namespace Echo
{
    /// <summary>
    /// This system provides the <see cref="ClearRuntimeCache"/> function to clear its runtime
    /// content and test changes made during play mode without the changes persisting between play sessions.
    /// <para/>
    /// Inherit this class instead of <see cref="MonoBehaviour"/> to implement custom systems in Echo and
    /// allow clearing their runtime content.
    /// </summary>
    public abstract class EchoSystem : MonoBehaviour
    {
        /// <summary>
        /// Used to clear the runtime content of this system.
        /// </summary>
        public virtual void ClearRuntimeCache(){}

    }
}
