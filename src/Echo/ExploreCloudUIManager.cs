using System.Collections;
using Echo.Networking;
using Photon.Pun;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Localization;

namespace Echo {
    /// <summary>
    /// Handler for the cloud scene, which is activated by the CloudManager component. 
    /// </summary>
    public class ExploreCloudUIManager : MonoBehaviour {

        #region Serialized Fields

        [Header("Interface Elements")]
        [SerializeField] private TMP_Text cloudStatusText = default;
        [SerializeField] private LocalizedString _cloudStatusConnecting;
        [SerializeField] private LocalizedString _cloudStatusConnected;
        [SerializeField] private LocalizedString _cloudStatusError;
        
        // Events are set in inspector and used to provide meaningful events for what happens after connection success/failure
        [Header("Cloud connection Events")] 
        [SerializeField] private UnityEvent onCloudConnectionSuccess = default;
        [SerializeField] private UnityEvent onCloudConnectionFail = default;
        
        [Header("Timing")]
        [SerializeField] private float cloudStatusEventDelay = 0.5f;

        #endregion

        #region Event Functions
        
        private void OnEnable() {
            EchoExplore.multiplayer.JoinedPhotonLobby += CloudConnectionSuccess;
            EchoExplore.multiplayer.Disconnected += CloudConnectionFail;
                
            LocalizationUtility.SetLocalizedString(cloudStatusText, _cloudStatusConnecting);
        }

        private void OnDisable() {
            EchoExplore.multiplayer.JoinedPhotonLobby -= CloudConnectionSuccess;
            EchoExplore.multiplayer.Disconnected -= CloudConnectionFail;

            LocalizationUtility.SetLocalizedString(cloudStatusText, _cloudStatusConnecting);
        }
        #endregion
        #region Private Functions

        // Common function to handle logic for successfully joining cloud
        private void CloudConnectionSuccess() {
            InitializeCloudUserInfo();
            StartCoroutine(CloudEventDelay(true));
        }

        // Common function to handle logic for failing to join cloud
        private void CloudConnectionFail() {
            StartCoroutine(CloudEventDelay(false));
        }

        /// <summary>
        /// Shows the connection result, waits a short delay, then triggers the matching events
        /// </summary>
        /// <param name="success">Whether or not the cloud connection was successful</param>
        private IEnumerator CloudEventDelay(bool success) {
            LocalizationUtility.SetLocalizedString(cloudStatusText, success ? _cloudStatusConnected : _cloudStatusError);

            yield return new WaitForSeconds(cloudStatusEventDelay);

            if (success) {
                onCloudConnectionSuccess?.Invoke();
            }
            else {
                onCloudConnectionFail?.Invoke();
            }
        }
        
        #endregion

        public void ConnectToCloudServer() {
            EchoExplore.multiplayer.ConnectToCloudServer();
        }
        
        private void InitializeCloudUserInfo() {
            var authentication = EchoExplore.authentication;
            SetRemoteUsername(authentication);
            SetRemoteUserProperties(authentication);
        }

        private void SetRemoteUsername(AuthenticationSystem authentication) {
            string remoteUsername = authentication.HasAuthenticatedUser ? authentication.currentUser.name : string.Empty;
            PhotonNetwork.NickName = remoteUsername;

            Debug.Log($"[Cloud] Setting remote username. It is {(authentication.HasAuthenticatedUser ? remoteUsername : "empty")}.");
        }

        private void SetRemoteUserProperties(AuthenticationSystem authentication) {
            if (!authentication.HasAuthenticatedUser)
                return;
            
            var userId = authentication.currentUser.id;
            PUNSession.SetStringValue(PhotonNetwork.LocalPlayer, "UserId", userId, false);
        }
    }
}
