using Photon.Pun;
using UnityEngine;

namespace Echo.Scenario.Extension {
    /// <summary>
    /// Synchronizes the chosen parts of a transform from the client that controls the object to the other clients.
    /// </summary>
    public class PhotonCustomTransformView : MonoBehaviourPun, IPunObservable {
        public bool SynchronizePosition = true;
        public bool SynchronizeRotation = true;
        public bool SynchronizeScale;
        public bool UseLocal = true;

        private Vector3 _networkPosition;
        private Quaternion _networkRotation;
        private Vector3 _networkScale;
        private bool _hasReceivedValues;

        private void Update() {
            if (photonView.IsMine || !_hasReceivedValues) {
                return;
            }

            if (SynchronizePosition) {
                if (UseLocal) {
                    transform.localPosition = _networkPosition;
                }
                else {
                    transform.position = _networkPosition;
                }
            }

            if (SynchronizeRotation) {
                if (UseLocal) {
                    transform.localRotation = _networkRotation;
                }
                else {
                    transform.rotation = _networkRotation;
                }
            }

            if (SynchronizeScale) {
                transform.localScale = _networkScale;
            }
        }

        public void OnPhotonSerializeView(PhotonStream stream, PhotonMessageInfo info) {
            if (stream.IsWriting) {
                if (SynchronizePosition) {
                    stream.SendNext(UseLocal ? transform.localPosition : transform.position);
                }

                if (SynchronizeRotation) {
                    stream.SendNext(UseLocal ? transform.localRotation : transform.rotation);
                }

                if (SynchronizeScale) {
                    stream.SendNext(transform.localScale);
                }

                return;
            }

            if (SynchronizePosition) {
                _networkPosition = (Vector3)stream.ReceiveNext();
            }

            if (SynchronizeRotation) {
                _networkRotation = (Quaternion)stream.ReceiveNext();
            }

            if (SynchronizeScale) {
                _networkScale = (Vector3)stream.ReceiveNext();
            }

            _hasReceivedValues = true;
        }
    }
}
