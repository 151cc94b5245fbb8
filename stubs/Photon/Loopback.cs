// Stand-in for the Photon servers (master, lobby and game server): an in-process loopback that keeps the rooms and delivers events on later frames.
using System;
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using UnityEngine;

namespace Photon.Realtime
{
    /// <summary>
    /// The one server every client of this process connects to, whatever address it is given. Rooms live here; a room
    /// that another client hosts (a Guide, for an Explore run) is added by a run or a test through the stand-in-only
    /// members below. Everything ends with the player run (the engine loop's reset destroys the handler object).
    /// </summary>
    public static class LoopbackServer
    {
        private static readonly Dictionary<string, Room> _rooms = new Dictionary<string, Room>();
        private static readonly List<LoadBalancingClient> _clients = new List<LoadBalancingClient>();
        private static LoopbackHandler _handler;

        internal static event Action Resetting;

        /// <summary>Stand-in only: a room hosted by another client, who is its master client (actor 1).</summary>
        public static Room AddRemoteRoom(string name, RoomOptions options)
        {
            Room room = AddRoom(name, options);
            AddRemotePlayer(room, "Host");
            return room;
        }

        /// <summary>Stand-in only: another client joins the room; the clients of this process in it are called back on a later frame.</summary>
        public static Player AddRemotePlayer(Room room, string nickName)
        {
            var player = new Player(nickName, null) { ActorNumber = room.nextActorNumber++, room = room };
            room.Players[player.ActorNumber] = player;
            if (room.MasterClientId == 0)
            {
                room.MasterClientId = player.ActorNumber;
            }

            ListChanged(room);
            Later(() => room.Dispatch<IInRoomCallbacks>(callbacks => callbacks.OnPlayerEnteredRoom(player)));
            return player;
        }

        internal static void Touch()
        {
            if (_handler)
            {
                return;
            }

            var handlerObject = new GameObject("PhotonMono");
            _handler = handlerObject.AddComponent<LoopbackHandler>();
            UnityEngine.Object.DontDestroyOnLoad(handlerObject);
        }

        internal static void Register(LoadBalancingClient client) => _clients.Add(client);

        internal static void Later(Action action) => EngineLoop.Schedule(action);

        internal static Room FindRoom(string name) => name != null && _rooms.TryGetValue(name, out Room room) ? room : null;

        internal static Room AddRoom(string name, RoomOptions options)
        {
            Touch();
            var room = new Room(name, options);
            _rooms[name] = room;
            return room;
        }

        internal static void RemoveIfEmpty(Room room)
        {
            if (room.Players.Count > 0 || !_rooms.Remove(room.Name))
            {
                return;
            }

            RoomInfo removed = room.ToRoomInfo();
            removed.RemovedFromList = true;
            NotifyLobby(removed);
        }

        internal static List<RoomInfo> ListedRooms() => _rooms.Values.Where(r => r.options.IsVisible).Select(r => r.ToRoomInfo()).ToList();

        internal static void ListChanged(Room room)
        {
            if (room.options.IsVisible && _rooms.ContainsKey(room.Name))
            {
                NotifyLobby(room.ToRoomInfo());
            }
        }

        internal static void Deliver(Room room, EventData data, RaiseEventOptions options, LoadBalancingClient sender)
        {
            if (options.CachingOption == EventCaching.AddToRoomCache)
            {
                room.cachedEvents.Add(data);
            }

            foreach (LoadBalancingClient client in room.clients.ToList())
            {
                int actor = client.LocalPlayer.ActorNumber;
                bool addressed = options.TargetActors != null
                    ? options.TargetActors.Contains(actor)
                    : options.Receivers == ReceiverGroup.All
                      || options.Receivers == ReceiverGroup.Others && client != sender
                      || options.Receivers == ReceiverGroup.MasterClient && room.MasterClientId == actor;
                if (addressed && (options.InterestGroup == 0 || client.EnabledInterestGroups.Contains(options.InterestGroup)))
                {
                    Later(() =>
                    {
                        if (client.CurrentRoom == room)
                        {
                            client.Receive(data);
                        }
                    });
                }
            }
        }

        private static void NotifyLobby(RoomInfo info)
        {
            foreach (LoadBalancingClient client in _clients.Where(c => c.InLobby).ToList())
            {
                Later(() =>
                {
                    if (client.InLobby)
                    {
                        client.Dispatch<ILobbyCallbacks>(callbacks => callbacks.OnRoomListUpdate(new List<RoomInfo> { info }));
                    }
                });
            }
        }

        internal static void Reset()
        {
            _rooms.Clear();
            _clients.Clear();
            _handler = null;
            Resetting?.Invoke();
        }

        /// <summary>Lives as long as the player run; its end ends every connection and room. It is also PUN's handler, which sends the views' values.</summary>
        private sealed class LoopbackHandler : MonoBehaviour
        {
            private void LateUpdate() => Photon.Pun.PhotonNetwork.RunViewUpdate();

            private void OnDestroy()
            {
                if (_handler == this)
                {
                    Reset();
                }
            }
        }
    }
}
