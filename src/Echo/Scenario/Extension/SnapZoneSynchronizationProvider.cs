/*
 * Base for snap zone synchronizers that report local snaps and detaches as events and replay those
 * from other clients. Derived classes call the protected invoke methods when their zone changes.
 * ApplyNetworkExtensionUpdate drives Snap or Detach with events muted, so a replayed change is not
 * sent back out, and it finds providers by identifier through NetworkExtension.
 */
using UnityEngine;

namespace Echo.Scenario.Extension {
    /// <summary>
    /// Represents a synchronization provider for SnapZone components.
    /// </summary>
    public abstract class SnapZoneSynchronizationProvider : NetworkSynchronizationProvider {
        [Header("Settings")]
        [SerializeField]
        [Tooltip("Whether the snap zone is only used by an interactable component its grabbable object. This can be when used for a preview placeholder.")]
        private bool _isOnlyUsedByInteractable;

        public bool IsOnlyUsedByInteractable => _isOnlyUsedByInteractable;

        public event SnapEventHandler Snapped;
        public event DetachEventHandler Detached;

        public void EnableEvents(bool value) {
            _canInvokeEvents = value;
        }

        public override void OnOwnershipUnavailable() { }
        public override void OnOwnershipAvailable() { }

        /// <summary>
        /// Snaps the object of the transform synchronizer into the zone, as another client did.
        /// </summary>
        public abstract void Snap(TransformSynchronizationProvider transformSynchronizer);

        /// <summary>
        /// Detaches the zone's object, as another client did.
        /// </summary>
        public abstract void Detach();

        /// <summary>
        /// Applies another client's snap or detach (RaiseParameterNetworkExtensionUpdate) to the snap zone it names.
        /// </summary>
        public static void ApplyNetworkExtensionUpdate(object[] update) {
            // The update holds its kind at index 0, the snap zone identifier at index 1 and, for a
            // snap, the transform provider identifier at index 2. An unknown zone identifier turns
            // the update into a no-op.
            var snapZone = NetworkExtension.GetSynchronizationProvider<SnapZoneSynchronizationProvider>((string)update[1]);
            if (snapZone == null) {
                return;
            }

            // Events stay off during the switch, so Snap or Detach does not raise Snapped or
            // Detached again for a change that came from the network. An unrecognized update kind
            // only switches events off and back on.
            snapZone.EnableEvents(false);
            switch ((NetworkExtensionUpdate)update[0]) {
                case NetworkExtensionUpdate.SNAP_ZONE_SNAP:
                    // The transform provider lookup returns null for an unregistered identifier,
                    // and that null is passed to Snap unchanged.
                    snapZone.Snap(NetworkExtension.GetSynchronizationProvider<TransformSynchronizationProvider>((string)update[2]));
                    break;
                case NetworkExtensionUpdate.SNAP_ZONE_DETACH:
                    snapZone.Detach();
                    break;
            }

            snapZone.EnableEvents(true);
        }

        protected void InvokeOnSnapEvent(string transformSynchronizerId) {
            if (!_canInvokeEvents) {
                return;
            }

            string identifier = Identifier;
            Snapped?.Invoke(identifier, transformSynchronizerId);
        }

        protected void InvokeOnDetachEvent() {
            if (!_canInvokeEvents) {
                return;
            }

            string identifier = Identifier;
            Detached?.Invoke(identifier);
        }

        private bool _canInvokeEvents = true;
    }
}
