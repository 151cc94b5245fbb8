/*
 * Base for per-object synchronizers. Initialize must run before Identifier, Extension or
 * LoadContext are read, and the two abstract callbacks react to local ownership becoming available
 * or unavailable.
 */
using UnityEngine;

namespace Echo.Scenario.Extension {
    public abstract class NetworkSynchronizationProvider : MonoBehaviour {
        public string Identifier { get; private set; }
        public NetworkExtension Extension { get; private set; }
        protected ScenarioLoadContext LoadContext { get; private set; }

        public void Initialize(ScenarioLoadContext loadContext, NetworkExtension extension, string identifier) {
            LoadContext = loadContext;
            Extension = extension;
            Identifier = identifier;
        }

        public abstract void OnOwnershipUnavailable();
        public abstract void OnOwnershipAvailable();
    }
}
