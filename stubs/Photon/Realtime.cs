// Stand-in for Photon.Realtime: players, rooms, room options and callbacks, and a LoadBalancingClient that talks to the in-process loopback server.
using System;
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Photon.Realtime
{
    public enum ClientState
    {
        PeerCreated,
        ConnectingToMasterServer,
        ConnectedToMasterServer,
        JoiningLobby,
        JoinedLobby,
        Joining,
        Joined,
        Leaving,
        Disconnecting,
        Disconnected
    }

    public enum DisconnectCause
    {
        None,
        DisconnectByClientLogic
    }

    public enum ReceiverGroup : byte
    {
        Others = 0,
        All = 1,
        MasterClient = 2
    }

    public enum EventCaching : byte
    {
        DoNotCache = 0,
        AddToRoomCache = 4
    }

    public class RaiseEventOptions
    {
        public static readonly RaiseEventOptions Default = new RaiseEventOptions();

        public EventCaching CachingOption;

        /// <summary>The interest group the event goes to; 0 reaches every client.</summary>
        public byte InterestGroup;

        public ReceiverGroup Receivers;

        public int[] TargetActors;
    }

    public class RoomOptions
    {
        public bool IsVisible = true;

        public int MaxPlayers;

        public Hashtable CustomRoomProperties;

        public string[] CustomRoomPropertiesForLobby;
    }

    public class RegionHandler
    {
    }

    public class FriendInfo
    {
    }

    public class Player
    {
        internal Room room;

        private readonly LoadBalancingClient _client;

        /// <param name="client">The client this player is the local player of; null for another process's player.</param>
        internal Player(string nickName, LoadBalancingClient client)
        {
            _nickName = nickName;
            _client = client;
        }

        /// <summary>The player's number in its room; -1 while the player is in no room.</summary>
        public int ActorNumber { get; internal set; } = -1;

        /// <summary>Whether this is the local player of the client that PhotonNetwork uses in this process.</summary>
        public bool IsLocal => Photon.Pun.PhotonNetwork.IsNetworkingClient(_client);

        private string _nickName;

        public string NickName
        {
            get => _nickName;
            set
            {
                LoopbackServer.Touch();
                _nickName = value;
            }
        }

        public Hashtable CustomProperties { get; } = new Hashtable();

        public bool IsMasterClient => room != null && room.MasterClientId == ActorNumber;

        /// <summary>Outside a room the properties of the local player are set at once; in a room the server applies them and calls back on a later frame.</summary>
        public bool SetCustomProperties(Hashtable propertiesToSet)
        {
            if (propertiesToSet == null)
            {
                return false;
            }

            if (room == null)
            {
                if (_client == null)
                {
                    return false;
                }

                LoopbackServer.Touch();
                Merge(CustomProperties, propertiesToSet);
                return true;
            }

            Room target = room;
            Hashtable changed = Copy(propertiesToSet);
            LoopbackServer.Later(() =>
            {
                if (room != target)
                {
                    return;
                }

                Merge(CustomProperties, changed);
                target.Dispatch<IInRoomCallbacks>(callbacks => callbacks.OnPlayerPropertiesUpdate(this, changed));
            });
            return true;
        }

        public override string ToString() => $"#{ActorNumber:00} '{NickName}'";

        internal static Hashtable Copy(Hashtable table)
        {
            var copy = new Hashtable(table.Count);
            foreach (KeyValuePair<object, object> entry in table)
            {
                copy[entry.Key] = entry.Value;
            }

            return copy;
        }

        internal static void Merge(Hashtable target, Hashtable changes)
        {
            foreach (KeyValuePair<object, object> entry in changes)
            {
                target[entry.Key] = entry.Value;
            }
        }
    }

    /// <summary>A room as the lobby lists it: only the custom properties the room lists for the lobby.</summary>
    public class RoomInfo
    {
        public bool RemovedFromList;

        private readonly int _playerCount;

        internal RoomInfo(string name, int maxPlayers, Hashtable customProperties, int playerCount)
        {
            Name = name;
            MaxPlayers = maxPlayers;
            CustomProperties = customProperties;
            _playerCount = playerCount;
        }

        public string Name { get; }

        public int MaxPlayers { get; }

        public Hashtable CustomProperties { get; }

        public int PlayerCount => GetPlayerCount();

        internal virtual int GetPlayerCount() => _playerCount;
    }

    /// <summary>A room on the loopback server, as the clients in it see it.</summary>
    public class Room : RoomInfo
    {
        internal readonly List<LoadBalancingClient> clients = new List<LoadBalancingClient>();
        internal readonly List<EventData> cachedEvents = new List<EventData>();
        internal readonly RoomOptions options;
        internal int nextActorNumber = 1;

        internal Room(string name, RoomOptions options)
            : base(name, options.MaxPlayers, new Hashtable(), 0)
        {
            this.options = options;
            if (options.CustomRoomProperties != null)
            {
                Player.Merge(CustomProperties, options.CustomRoomProperties);
            }
        }

        public Dictionary<int, Player> Players { get; } = new Dictionary<int, Player>();

        internal int MasterClientId { get; set; }

        internal override int GetPlayerCount() => Players.Count;

        /// <summary>The server applies the properties and calls back every client in the room on a later frame.</summary>
        public bool SetCustomProperties(Hashtable propertiesToSet)
        {
            if (propertiesToSet == null || !clients.Any(c => c.CurrentRoom == this))
            {
                return false;
            }

            Hashtable changed = Player.Copy(propertiesToSet);
            LoopbackServer.Later(() =>
            {
                Player.Merge(CustomProperties, changed);
                LoopbackServer.ListChanged(this);
                Dispatch<IInRoomCallbacks>(callbacks => callbacks.OnRoomPropertiesUpdate(changed));
            });
            return true;
        }

        internal void Dispatch<T>(Action<T> call, LoadBalancingClient except = null) where T : class
        {
            foreach (LoadBalancingClient client in clients.ToList())
            {
                if (client.CurrentRoom == this && client != except)
                {
                    client.Dispatch(call);
                }
            }
        }

        internal RoomInfo ToRoomInfo()
        {
            var listed = new Hashtable();
            foreach (string key in options.CustomRoomPropertiesForLobby ?? Array.Empty<string>())
            {
                if (CustomProperties.TryGetValue(key, out object value))
                {
                    listed[key] = value;
                }
            }

            return new RoomInfo(Name, MaxPlayers, listed, PlayerCount);
        }
    }

    public interface IConnectionCallbacks
    {
        void OnConnected();

        void OnConnectedToMaster();

        void OnDisconnected(DisconnectCause cause);

        void OnRegionListReceived(RegionHandler regionHandler);

        void OnCustomAuthenticationResponse(Dictionary<string, object> data);

        void OnCustomAuthenticationFailed(string debugMessage);
    }

    public interface IMatchmakingCallbacks
    {
        void OnFriendListUpdate(List<FriendInfo> friendList);

        void OnCreatedRoom();

        void OnCreateRoomFailed(short returnCode, string message);

        void OnJoinedRoom();

        void OnJoinRoomFailed(short returnCode, string message);

        void OnJoinRandomFailed(short returnCode, string message);

        void OnLeftRoom();
    }

    public interface IInRoomCallbacks
    {
        void OnPlayerEnteredRoom(Player newPlayer);

        void OnPlayerLeftRoom(Player otherPlayer);

        void OnRoomPropertiesUpdate(Hashtable propertiesThatChanged);

        void OnPlayerPropertiesUpdate(Player targetPlayer, Hashtable changedProps);

        void OnMasterClientSwitched(Player newMasterClient);
    }

    public interface ILobbyCallbacks
    {
        void OnJoinedLobby();

        void OnRoomListUpdate(List<RoomInfo> roomList);
    }

    /// <summary>
    /// A client of the loopback server. Its operations succeed or fail as Photon's would and the server answers with the
    /// callbacks on a later frame of the player loop. No network is used: every address connects to the same loopback.
    /// </summary>
    public class LoadBalancingClient
    {
        private readonly List<object> _targets = new List<object>();

        public LoadBalancingClient()
        {
            LocalPlayer = new Player(string.Empty, this);
            LoopbackServer.Register(this);
        }

        private Action<EventData> _eventReceived;

        public event Action<EventData> EventReceived
        {
            add
            {
                LoopbackServer.Touch();
                _eventReceived += value;
            }
            remove => _eventReceived -= value;
        }

        internal ClientState State { get; private set; } = ClientState.PeerCreated;

        public Room CurrentRoom { get; private set; }

        internal Player LocalPlayer { get; }

        internal bool IsConnectedAndReady => State == ClientState.ConnectedToMasterServer || State == ClientState.JoinedLobby || State == ClientState.Joined;

        internal bool InLobby => State == ClientState.JoinedLobby;

        internal byte[] EnabledInterestGroups { get; private set; } = Array.Empty<byte>();

        /// <summary>Stand-in only: a player left this client's room (its actor number), or this client's own player is leaving it (true).</summary>
        internal event Action<int, bool> PlayerLeft;

        public void AddCallbackTarget(object target)
        {
            LoopbackServer.Touch();
            if (!_targets.Contains(target))
            {
                _targets.Add(target);
            }
        }

        public void RemoveCallbackTarget(object target) => _targets.Remove(target);

        internal bool ConnectToMasterServer()
        {
            if (State != ClientState.PeerCreated && State != ClientState.Disconnected)
            {
                Debug.LogWarning($"ConnectUsingSettings() failed. Can only connect while in state 'Disconnected'. Current state: {State}");
                return false;
            }

            LoopbackServer.Touch();
            State = ClientState.ConnectingToMasterServer;
            LoopbackServer.Later(() =>
            {
                if (State != ClientState.ConnectingToMasterServer)
                {
                    return;
                }

                State = ClientState.ConnectedToMasterServer;
                Dispatch<IConnectionCallbacks>(callbacks => callbacks.OnConnected());
                Dispatch<IConnectionCallbacks>(callbacks => callbacks.OnConnectedToMaster());
            });
            return true;
        }

        internal void Disconnect()
        {
            if (State == ClientState.PeerCreated || State == ClientState.Disconnected || State == ClientState.Disconnecting)
            {
                return;
            }

            State = ClientState.Disconnecting;
            LoopbackServer.Later(() =>
            {
                bool wasInRoom = CurrentRoom != null;
                ExitRoom();
                State = ClientState.Disconnected;
                if (wasInRoom)
                {
                    Dispatch<IMatchmakingCallbacks>(callbacks => callbacks.OnLeftRoom());
                }

                Dispatch<IConnectionCallbacks>(callbacks => callbacks.OnDisconnected(DisconnectCause.DisconnectByClientLogic));
            });
        }

        internal bool JoinLobby()
        {
            if (State != ClientState.ConnectedToMasterServer)
            {
                Debug.LogWarning($"JoinLobby() failed. Can only join a lobby when connected to the Master Server. Current state: {State}");
                return false;
            }

            State = ClientState.JoiningLobby;
            LoopbackServer.Later(() =>
            {
                if (State != ClientState.JoiningLobby)
                {
                    return;
                }

                State = ClientState.JoinedLobby;
                Dispatch<ILobbyCallbacks>(callbacks => callbacks.OnJoinedLobby());
                List<RoomInfo> rooms = LoopbackServer.ListedRooms();
                Dispatch<ILobbyCallbacks>(callbacks => callbacks.OnRoomListUpdate(rooms));
            });
            return true;
        }

        internal bool CreateRoom(string roomName, RoomOptions options, bool joinIfExists = false)
        {
            if (State != ClientState.ConnectedToMasterServer && State != ClientState.JoinedLobby)
            {
                Debug.LogWarning($"CreateRoom failed. Client is on the wrong server or not connected. Current state: {State}");
                return false;
            }

            ClientState previous = State;
            State = ClientState.Joining;
            roomName = string.IsNullOrEmpty(roomName) ? Guid.NewGuid().ToString() : roomName;
            LoopbackServer.Later(() =>
            {
                if (State != ClientState.Joining)
                {
                    return;
                }

                Room room = LoopbackServer.FindRoom(roomName);
                if (room != null)
                {
                    if (joinIfExists)
                    {
                        Join(room);
                        return;
                    }

                    State = previous;
                    Dispatch<IMatchmakingCallbacks>(callbacks => callbacks.OnCreateRoomFailed(32766, "A game with the specified id already exist."));
                    return;
                }

                room = LoopbackServer.AddRoom(roomName, options ?? new RoomOptions());
                Enter(room);
                Dispatch<IMatchmakingCallbacks>(callbacks => callbacks.OnCreatedRoom());
                Dispatch<IMatchmakingCallbacks>(callbacks => callbacks.OnJoinedRoom());
            });
            return true;
        }

        internal bool JoinRoom(string roomName)
        {
            if (State != ClientState.ConnectedToMasterServer && State != ClientState.JoinedLobby)
            {
                Debug.LogWarning($"JoinRoom failed. Client is on the wrong server or not connected. Current state: {State}");
                return false;
            }

            ClientState previous = State;
            State = ClientState.Joining;
            LoopbackServer.Later(() =>
            {
                if (State != ClientState.Joining)
                {
                    return;
                }

                Room room = LoopbackServer.FindRoom(roomName);
                string error = room == null ? "Game does not exist"
                    : room.MaxPlayers > 0 && room.PlayerCount >= room.MaxPlayers ? "Game full"
                    : null;
                if (error != null)
                {
                    short code = room == null ? (short)32758 : (short)32765;
                    State = previous;
                    Dispatch<IMatchmakingCallbacks>(callbacks => callbacks.OnJoinRoomFailed(code, error));
                    return;
                }

                Join(room);
            });
            return true;
        }

        internal bool LeaveRoom()
        {
            if (State != ClientState.Joined)
            {
                Debug.LogWarning($"LeaveRoom() failed. Client is not in a room. Current state: {State}");
                return false;
            }

            State = ClientState.Leaving;
            LoopbackServer.Later(() =>
            {
                if (State != ClientState.Leaving)
                {
                    return;
                }

                ExitRoom();
                State = ClientState.ConnectingToMasterServer;
                Dispatch<IMatchmakingCallbacks>(callbacks => callbacks.OnLeftRoom());
                LoopbackServer.Later(() =>
                {
                    if (State != ClientState.ConnectingToMasterServer)
                    {
                        return;
                    }

                    State = ClientState.ConnectedToMasterServer;
                    Dispatch<IConnectionCallbacks>(callbacks => callbacks.OnConnectedToMaster());
                });
            });
            return true;
        }

        /// <summary>The event reaches this process's clients in the room that the options address, on a later frame.</summary>
        internal bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions options, SendOptions sendOptions)
        {
            if (State != ClientState.Joined)
            {
                Debug.LogWarning($"RaiseEvent({eventCode}) failed. Your event is not being sent! Check if your are in a Room and the eventCode must be less than 200 (0..199).");
                return false;
            }

            options ??= RaiseEventOptions.Default;
            var data = new EventData { Code = eventCode, CustomData = eventContent, Sender = LocalPlayer.ActorNumber };
            LoopbackServer.Deliver(CurrentRoom, data, options, this);
            return true;
        }

        internal void SetInterestGroups(byte[] disableGroups, byte[] enableGroups)
        {
            IEnumerable<byte> groups = EnabledInterestGroups;
            if (disableGroups != null)
            {
                groups = disableGroups.Length == 0 ? Enumerable.Empty<byte>() : groups.Except(disableGroups);
            }

            if (enableGroups != null)
            {
                groups = groups.Union(enableGroups);
            }

            EnabledInterestGroups = groups.ToArray();
        }

        internal void Receive(EventData data)
        {
            if (CurrentRoom == null)
            {
                return;
            }

            foreach (Delegate handler in _eventReceived?.GetInvocationList() ?? Array.Empty<Delegate>())
            {
                if (handler.Target is Object target && !target)
                {
                    continue;
                }

                try
                {
                    ((Action<EventData>)handler)(data);
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
        }

        internal void Dispatch<T>(Action<T> call) where T : class
        {
            foreach (object target in _targets.ToList())
            {
                if (!(target is T callbacks) || target is Object unityObject && !unityObject)
                {
                    continue;
                }

                try
                {
                    call(callbacks);
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
        }

        private void Join(Room room)
        {
            Enter(room);
            Dispatch<IMatchmakingCallbacks>(callbacks => callbacks.OnJoinedRoom());
            foreach (EventData cached in room.cachedEvents.Where(data => data.Sender != LocalPlayer.ActorNumber).ToList())
            {
                Receive(cached);
            }
        }

        private void Enter(Room room)
        {
            LocalPlayer.ActorNumber = room.nextActorNumber++;
            LocalPlayer.room = room;
            room.Players[LocalPlayer.ActorNumber] = LocalPlayer;
            room.clients.Add(this);
            if (room.MasterClientId == 0)
            {
                room.MasterClientId = LocalPlayer.ActorNumber;
            }

            CurrentRoom = room;
            State = ClientState.Joined;
            LoopbackServer.ListChanged(room);
            Player entered = LocalPlayer;
            LoopbackServer.Later(() => room.Dispatch<IInRoomCallbacks>(callbacks => callbacks.OnPlayerEnteredRoom(entered), this));
        }

        private void ExitRoom()
        {
            Room room = CurrentRoom;
            if (room == null)
            {
                return;
            }

            PlayerLeft?.Invoke(LocalPlayer.ActorNumber, true);
            room.Players.Remove(LocalPlayer.ActorNumber);
            room.clients.Remove(this);
            room.cachedEvents.RemoveAll(data => data.Sender == LocalPlayer.ActorNumber);
            var left = new Player(LocalPlayer.NickName, null) { ActorNumber = LocalPlayer.ActorNumber };
            Player.Merge(left.CustomProperties, LocalPlayer.CustomProperties);
            LocalPlayer.room = null;
            LocalPlayer.ActorNumber = -1;
            CurrentRoom = null;
            EnabledInterestGroups = Array.Empty<byte>();
            LoopbackServer.RemoveIfEmpty(room);
            Player newMaster = room.MasterClientId == left.ActorNumber ? room.Players.Values.OrderBy(player => player.ActorNumber).FirstOrDefault() : null;
            if (newMaster != null)
            {
                room.MasterClientId = newMaster.ActorNumber;
            }

            LoopbackServer.Later(() =>
            {
                foreach (LoadBalancingClient client in room.clients.Where(client => client.CurrentRoom == room).ToList())
                {
                    client.PlayerLeft?.Invoke(left.ActorNumber, false);
                }

                room.Dispatch<IInRoomCallbacks>(callbacks => callbacks.OnPlayerLeftRoom(left));
                if (newMaster != null)
                {
                    room.Dispatch<IInRoomCallbacks>(callbacks => callbacks.OnMasterClientSwitched(newMaster));
                }
            });
        }
    }
}
