using System;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using Hashtable = ExitGames.Client.Photon.Hashtable;

namespace Echo.Networking
{
    /// <summary>
    /// Base of the apps' multiplayer systems. While enabled it receives Photon's connection, lobby and room callbacks and
    /// the network events, and passes the ones every app follows on as events.
    /// </summary>
    public abstract class EchoMultiplayerSystem : EchoSystem, IConnectionCallbacks, IMatchmakingCallbacks, IInRoomCallbacks, ILobbyCallbacks
    {
        public event Action ConnectedToMaster;
        public event Action Disconnected;
        public event Action JoinedRoom;
        public event Action LeftRoom;
        public event Action<Hashtable> RoomPropertiesUpdated;

        protected virtual void OnEnable()
        {
            PhotonNetwork.AddCallbackTarget(this);
            PhotonNetwork.NetworkingClient.EventReceived += OnEvent;
        }

        protected virtual void OnDisable()
        {
            PhotonNetwork.RemoveCallbackTarget(this);
            PhotonNetwork.NetworkingClient.EventReceived -= OnEvent;
        }

        #region Connection Callbacks

        public virtual void OnConnected()
        {
        }

        public virtual void OnConnectedToMaster()
        {
            ConnectedToMaster?.Invoke();
        }

        public virtual void OnDisconnected(DisconnectCause cause)
        {
            Disconnected?.Invoke();
        }

        public virtual void OnRegionListReceived(RegionHandler regionHandler)
        {
        }

        public virtual void OnCustomAuthenticationResponse(Dictionary<string, object> data)
        {
        }

        public virtual void OnCustomAuthenticationFailed(string debugMessage)
        {
        }

        #endregion

        #region Lobby Callbacks

        public virtual void OnJoinedLobby()
        {
        }

        public virtual void OnRoomListUpdate(List<RoomInfo> roomList)
        {
        }

        #endregion

        #region Matchmaking Callbacks

        public virtual void OnFriendListUpdate(List<FriendInfo> friendList)
        {
        }

        public virtual void OnCreatedRoom()
        {
        }

        public virtual void OnCreateRoomFailed(short returnCode, string message)
        {
        }

        public virtual void OnJoinedRoom()
        {
            JoinedRoom?.Invoke();
        }

        public virtual void OnJoinRoomFailed(short returnCode, string message)
        {
        }

        public virtual void OnJoinRandomFailed(short returnCode, string message)
        {
        }

        public virtual void OnLeftRoom()
        {
            LeftRoom?.Invoke();
        }

        #endregion

        #region Room Callbacks

        public virtual void OnPlayerEnteredRoom(Player newPlayer)
        {
        }

        public virtual void OnPlayerLeftRoom(Player otherPlayer)
        {
        }

        public virtual void OnRoomPropertiesUpdate(Hashtable propertiesThatChanged)
        {
            RoomPropertiesUpdated?.Invoke(propertiesThatChanged);
        }

        public virtual void OnPlayerPropertiesUpdate(Player targetPlayer, Hashtable changedProps)
        {
        }

        public virtual void OnMasterClientSwitched(Player newMasterClient)
        {
        }

        #endregion

        /// <summary>
        /// Called for every network event this client receives.
        /// </summary>
        protected virtual void OnEvent(EventData data)
        {
        }
    }
}
