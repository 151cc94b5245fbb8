using UnityEngine;

namespace Echo.Scenario.Extension {
    /// <summary>
    /// A ownership provider that gives ownership up or requests ownership of object parameters.
    /// </summary>
    public abstract class ParameterOwnershipProvider : MonoBehaviour {
        /// <summary>
        /// Raised through RequestOwnership and RelinquishOwnership. With no subscribers the request
        /// is dropped without error.
        /// </summary>
        public event System.Action WantsToGetOwnership;
        public event System.Action WantsToRelinquishOwnership;
        
        /// <summary>
        /// This must be called by derived classes whenever they wish to request ownership.
        /// </summary>
        protected void RequestOwnership() {
            WantsToGetOwnership?.Invoke();
        }

        /// <summary>
        /// This must be called by derived classes whenever they wish to relinquish ownership.
        /// </summary>
        protected void RelinquishOwnership() {
            WantsToRelinquishOwnership?.Invoke();
        }
    }
}
