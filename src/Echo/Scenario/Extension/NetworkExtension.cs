using System.Collections.Generic;
using UnityEngine;

namespace Echo.Scenario.Extension {
    /// <summary>
    /// Represents a parameter extension capable of synchronizing parameter data using network synchronizers.
    /// </summary>
    public class NetworkExtension : ParameterExtension {
        [Header("References")]
        [SerializeField]
        private NetworkSynchronizationProvider[] _synchronizationProviders;

        [SerializeField]
        private ParameterOwnershipProvider[] _ownershipProviders;

        /// <summary>
        /// Static registry of every live extension. Awake adds an instance and OnDestroy removes
        /// it, so an object never activated is never searched.
        /// </summary>
        private static readonly List<NetworkExtension> _instances = new List<NetworkExtension>();

        public NetworkSynchronizationProvider[] SynchronizationProviders => _synchronizationProviders;
        public ParameterOwnershipProvider[] OwnershipProviders => _ownershipProviders;

        private void Awake() {
            _instances.Add(this);
        }

        private void OnDestroy() {
            _instances.Remove(this);
        }

        /// <summary>
        /// Finds the synchronization provider with the given identifier among all network extensions.
        /// </summary>
        /// <param name="identifier">The identifier of the synchronization provider.</param>
        public static T GetSynchronizationProvider<T>(string identifier) where T : NetworkSynchronizationProvider {
            // Searches in registration order and returns the first identifier match, so duplicate
            // identifiers resolve to the earliest registered provider. A match of another type
            // throws InvalidCastException, and no match returns null.
            foreach (NetworkExtension instance in _instances) {
                foreach (NetworkSynchronizationProvider provider in instance.SynchronizationProviders) {
                    if (provider.Identifier == identifier) {
                        return (T)provider;
                    }
                }
            }

            return null;
        }
    }
}
