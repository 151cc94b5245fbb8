using Echo.Networking;
using Photon.Pun;

namespace Echo.Scenario.Extension {
    /// <summary>
    /// Sends the snaps and detaches of a snap zone to the other clients while this client controls the object.
    /// </summary>
    public class PhotonSnapZoneView : MonoBehaviourPun {
        private SnapZoneSynchronizationProvider _provider;

        public void Initialize(SnapZoneSynchronizationProvider provider) {
            _provider = provider;
            _provider.Snapped += OnSnapped;
            _provider.Detached += OnDetached;
        }

        private void OnDestroy() {
            if (_provider == null) {
                return;
            }

            _provider.Snapped -= OnSnapped;
            _provider.Detached -= OnDetached;
        }

        private void OnSnapped(string snapZoneSynchronizerId, string transformSynchronizerId) {
            if (!photonView.IsMine) {
                return;
            }

            EchoNetwork.RaiseParameterNetworkExtensionUpdate(NetworkExtensionUpdate.SNAP_ZONE_SNAP, snapZoneSynchronizerId, transformSynchronizerId);
        }

        private void OnDetached(string snapZoneSynchronizerId) {
            if (!photonView.IsMine) {
                return;
            }

            EchoNetwork.RaiseParameterNetworkExtensionUpdate(NetworkExtensionUpdate.SNAP_ZONE_DETACH, snapZoneSynchronizerId);
        }
    }
}
