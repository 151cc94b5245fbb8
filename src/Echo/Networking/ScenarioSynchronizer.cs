using Photon.Pun;
using UnityEngine;

namespace Echo.Networking
{
    /// <summary>
    /// The guide's room object that starts the synchronization of a loaded scenario: each client that it reaches,
    /// the guide included, tells the guide that it is ready to be synchronized.
    /// </summary>
    public class ScenarioSynchronizer : MonoBehaviour, IPunInstantiateMagicCallback
    {
        public void OnPhotonInstantiate(PhotonMessageInfo info)
        {
            EchoNetwork.RaiseSynchronizationReady();
        }
    }
}
