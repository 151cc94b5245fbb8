using System.Linq;
using Echo.Shared;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace Echo.Networking
{
    /// <summary>
    /// Gives the AI characters what they need to know of the app's Photon session: the guide is the room's master
    /// client, the players' custom properties are theirs in the room, and clients are synchronized while in a room.
    /// </summary>
    public class NetworkMultiplayerDataProvider : MonoBehaviour, IMultiplayerDataProvider
    {
        public int GetGuideActorNumber()
        {
            Player guide = PhotonNetwork.InRoom ? PhotonNetwork.CurrentRoom.Players.Values.FirstOrDefault(player => player.IsMasterClient) : null;
            return guide?.ActorNumber ?? -1;
        }

        public bool TryGetPlayerProperty<T>(int actorNumber, string key, out T value)
        {
            value = default;
            return PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom.Players.TryGetValue(actorNumber, out Player player)
                && PUNSession.TryGetProperty(player, key, out value);
        }

        public bool ShouldSynchronizeClients()
        {
            return PhotonNetwork.InRoom;
        }
    }
}
