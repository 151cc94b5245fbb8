/*
 * Checks whether the backend can be reached and fetches the latest app version, each through a
 * Unity coroutine that posts an empty form. The connection check sets HasConnection and
 * CheckedConnection before raising ConnectionResult, so listeners read the new state. The version
 * check always reports success: it gives the server's text, or Application.version when the
 * request fails or offline mode is forced. The serialized _forceOffline flag skips both network
 * requests.
 */
using System;
using System.Collections;
using Echo.Shared.Api;
using UnityEngine;
using UnityEngine.Networking;
using OpenUtility.Data;

namespace Echo
{
    public class ConnectionSystem : EchoSystem
    {
        /// <summary>
        /// When this is set in the Inspector, both checks skip the network and behave as if
        /// offline.
        /// </summary>
        [Header("Debug Options")]
        [SerializeField]
        private bool _forceOffline;

        /// <summary>
        /// This starts as true, so code that reads it before a check finishes assumes it is online;
        /// CheckedConnection tells the two states apart.
        /// </summary>
        public bool HasConnection { get; private set; } = true;

        public bool CheckedConnection { get; private set; }

        public event Action<bool> ConnectionResult;
        
        public void CheckConnection()
        {
            // StartCoroutine runs the routine until its first yield inside this call, so in
            // forced-offline mode ConnectionResult fires before CheckConnection returns.
            StartCoroutine(CheckConnectionRoutine());
        }

        /// <summary>
        /// Get's latest version of the app from the server
        /// </summary>
        /// <param name="callback"></param>
        public void CheckVersion(Action<DataRequestResult<string>> callback)
        {
            StartCoroutine(CheckVersionRoutine(callback));
        }
        
        private IEnumerator CheckConnectionRoutine()
        {
            Debug.Log($"[Connection] Waiting for Connection Check...");

            if (!_forceOffline)
            {
                WWWForm form = new WWWForm();
                // With a using declaration the request is disposed only when the coroutine ends,
                // after the result has been read.
                using var connectionRequest = UnityWebRequest.Post("https://service-gateway.example/app/Authenticate", form);
                connectionRequest.SetRequestHeader("Ocp-Apim-Subscription-Key", "YOUR_SUBSCRIPTION_KEY");
                yield return connectionRequest.SendWebRequest();
                // Any error counts as offline, whether the network failed or the server answered
                // with an HTTP error status.
                if (connectionRequest.error != null)
                {
                    Debug.Log($"[Connection] OFFLINE - {connectionRequest.result}");
                    // The state is set before the event is invoked, so handlers that read
                    // HasConnection or CheckedConnection see the result they were given.
                    CheckedConnection = true;
                    HasConnection = false;
                    ConnectionResult?.Invoke(false);
                }
                else
                {
                    Debug.Log($"[Connection] ONLINE - {connectionRequest.result}");
                    CheckedConnection = true;
                    HasConnection = true;
                    ConnectionResult?.Invoke(true);
                }
            }
            else
            {
                Debug.Log($"[Connection] FORCED OFFLINE");
                CheckedConnection = true;
                HasConnection = false;
                ConnectionResult?.Invoke(false);
                // This yield comes after the event has already fired.
                yield return null;
            }
        }

        private IEnumerator CheckVersionRoutine(Action<DataRequestResult<string>> callback)
        {
            Debug.Log($"[Connection] Waiting for Version Check...");

            if (_forceOffline)
            {
                string version = Application.version;
            
                Debug.Log($"[Connection] Forced offline. Using current version...");
                callback?.Invoke(DataRequestResult<string>.CreateSuccess(version));
                
                // The coroutine ends here, so no request object is ever created in offline mode.
                yield break; // Exit the coroutine
            }
            
            var url = "https://app-backend.example/api/GetLatestAppVersion";

            using UnityWebRequest request = UnityWebRequest.Post(url, new WWWForm());
            
            request.SetRequestHeader("Ocp-Apim-Subscription-Key", "YOUR_SUBSCRIPTION_KEY");

            yield return request.SendWebRequest();

            // Only a Success result takes the server's value; connection, protocol and data errors
            // all fall back to the local version below.
            if (request.result == UnityWebRequest.Result.Success)
            {
                // The response body is used as the version string without parsing or trimming.
                string latestVersion = request.downloadHandler.text;
                Debug.Log($"[Connection] Fetched remote version: {latestVersion}");
                
                callback?.Invoke(DataRequestResult<string>.CreateSuccess(latestVersion));
            }
            else
            {
                Debug.LogError($"[Connection] Failed to check version: {request.error}. Using the current version...");
                string version = Application.version;
                // The failure is still reported as a success carrying the local version, so
                // callers cannot tell from the result that the fetch failed.
                callback?.Invoke(DataRequestResult<string>.CreateSuccess(version));
            }
        }
    }
}
