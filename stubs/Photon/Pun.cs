// Stand-in for Photon PUN (Photon.Pun): PhotonNetwork over the loopback server, PhotonView ownership and ids, network instantiation from Resources.
using System;
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;

namespace Photon.Pun
{
    public enum OwnershipOption
    {
        Fixed,
        Takeover,
        Request
    }

    public enum ViewSynchronization
    {
        Off,
        ReliableDeltaCompressed,
        Unreliable,
        UnreliableOnChange
    }

    public interface IPunInstantiateMagicCallback
    {
        void OnPhotonInstantiate(PhotonMessageInfo info);
    }

    public interface IOnPhotonViewOwnerChange
    {
        void OnOwnerChange(Player newOwner, Player previousOwner);
    }

    public interface IPunObservable
    {
        void OnPhotonSerializeView(PhotonStream stream, PhotonMessageInfo info);
    }

    public struct PhotonMessageInfo
    {
        public readonly PhotonView photonView;

        internal PhotonMessageInfo(PhotonView view)
        {
            photonView = view;
        }
    }

    /// <summary>The values an observed component writes for the other clients, or reads from the owner's.</summary>
    public class PhotonStream
    {
        private readonly List<object> _values;
        private int _index;

        internal PhotonStream(bool write, List<object> values)
        {
            IsWriting = write;
            _values = values;
        }

        public bool IsWriting { get; }

        public void SendNext(object obj) => _values.Add(obj);

        public object ReceiveNext() => _values[_index++];
    }

    public static class PhotonNetwork
    {
        public const int MAX_VIEW_IDS = 1000;

        /// <summary>The stand-in's own events that carry a network object's creation and removal to the other clients in the room.</summary>
        internal const byte INSTANTIATION_EVENT = 202;
        internal const byte DESTRUCTION_EVENT = 204;

        private static LoadBalancingClient _client;
        private static int _lastUsedViewSubId;
        private static int _lastUsedRoomViewSubId;

        static PhotonNetwork()
        {
            LoopbackServer.Resetting += () =>
            {
                _client = null;
                _lastUsedViewSubId = 0;
                _lastUsedRoomViewSubId = 0;
                PhotonView.views.Clear();
            };
        }

        public static LoadBalancingClient NetworkingClient => _client ??= CreateClient();

        internal static bool IsNetworkingClient(LoadBalancingClient client) => client != null && client == _client;

        public static ClientState NetworkClientState => NetworkingClient.State;

        public static bool IsConnectedAndReady => NetworkingClient.IsConnectedAndReady;

        public static bool InRoom => NetworkClientState == ClientState.Joined;

        public static bool IsMasterClient => CurrentRoom != null && CurrentRoom.MasterClientId == LocalPlayer.ActorNumber;

        public static Room CurrentRoom => NetworkingClient.CurrentRoom;

        public static Player LocalPlayer => NetworkingClient.LocalPlayer;

        public static string NickName
        {
            get => LocalPlayer.NickName;
            set => LocalPlayer.NickName = value;
        }

        public static int SendRate { get; set; } = 30;

        /// <summary>The time the clients share, in seconds: the player loop's game time in this one process.</summary>
        public static double Time => UnityEngine.Time.timeAsDouble;

        public static bool ConnectUsingSettings() => NetworkingClient.ConnectToMasterServer();

        /// <summary>Connects to the loopback server; no address is contacted.</summary>
        public static bool ConnectToMaster(string masterServerAddress, int port, string appID) => NetworkingClient.ConnectToMasterServer();

        public static void Disconnect() => NetworkingClient.Disconnect();

        public static bool JoinLobby() => NetworkingClient.JoinLobby();

        public static bool CreateRoom(string roomName, RoomOptions roomOptions = null) => NetworkingClient.CreateRoom(roomName, roomOptions);

        public static bool JoinRoom(string roomName) => NetworkingClient.JoinRoom(roomName);

        public static bool LeaveRoom(bool becomeInactive = true) => NetworkingClient.LeaveRoom();

        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
            => NetworkingClient.RaiseEvent(eventCode, eventContent, raiseEventOptions, sendOptions);

        public static void SetInterestGroups(byte[] disableGroups, byte[] enableGroups) => NetworkingClient.SetInterestGroups(disableGroups, enableGroups);

        public static void AddCallbackTarget(object target) => NetworkingClient.AddCallbackTarget(target);

        public static void RemoveCallbackTarget(object target) => _client?.RemoveCallbackTarget(target);

        public static GameObject Instantiate(string prefabName, Vector3 position, Quaternion rotation, byte group = 0, object[] data = null)
        {
            if (!InRoom)
            {
                Debug.LogError($"Failed to Instantiate prefab: {prefabName}. Client should be in a room. Current connectionStateDetailed: {NetworkClientState}");
                return null;
            }

            return NetworkInstantiate(prefabName, position, rotation, group, data, LocalPlayer.ActorNumber, null);
        }

        public static GameObject InstantiateRoomObject(string prefabName, Vector3 position, Quaternion rotation, byte group = 0, object[] data = null)
        {
            if (!InRoom || !IsMasterClient)
            {
                Debug.LogError($"Failed to InstantiateRoomObject prefab: {prefabName}. Client is not the MasterClient in this room.");
                return null;
            }

            return NetworkInstantiate(prefabName, position, rotation, group, data, 0, null);
        }

        public static void Destroy(GameObject targetGo)
        {
            if (targetGo == null)
            {
                Debug.LogError("Failed to 'network-remove' GameObject because it's null.");
                return;
            }

            PhotonView view = targetGo.GetComponentsInChildren<PhotonView>(true).FirstOrDefault();
            if (view == null)
            {
                Debug.LogError($"Failed to 'network-remove' GameObject because has no PhotonView components: {targetGo}");
                return;
            }

            if (InRoom && !view.IsMine)
            {
                Debug.LogError($"Failed to 'network-remove' GameObject. Client is neither owner nor MasterClient taking over for owner who left: {view}");
                return;
            }

            if (InRoom)
            {
                CurrentRoom.cachedEvents.RemoveAll(cached => cached.Code == INSTANTIATION_EVENT && ((int[])((object[])cached.CustomData)[5]).Contains(view.ViewID));
                RaiseEvent(DESTRUCTION_EVENT, view.ViewID, new RaiseEventOptions(), SendOptions.SendReliable);
            }

            UnityEngine.Object.Destroy(targetGo);
        }

        /// <summary>The content of the event that creates a network object on the other clients: what they need to create the same object.</summary>
        internal static object[] InstantiationContent(string prefabName, Vector3 position, Quaternion rotation, byte group, object[] data, int[] viewIds)
            => new object[] { prefabName, position, rotation, group, data, viewIds };

        private static LoadBalancingClient CreateClient()
        {
            var client = new LoadBalancingClient();
            client.EventReceived += OnNetworkObjectEvent;
            return client;
        }

        /// <summary>Creates or removes here the network objects that another client of the room created or removed.</summary>
        private static void OnNetworkObjectEvent(EventData data)
        {
            if (data.Code == INSTANTIATION_EVENT)
            {
                var content = (object[])data.CustomData;
                NetworkInstantiate((string)content[0], (Vector3)content[1], (Quaternion)content[2], (byte)content[3], (object[])content[4], 0, (int[])content[5]);
            }
            else if (data.Code == DESTRUCTION_EVENT && PhotonView.Find((int)data.CustomData) is PhotonView view)
            {
                UnityEngine.Object.Destroy(view.gameObject);
            }
        }

        public static bool AllocateViewID(PhotonView view)
        {
            if (view.ViewID != 0)
            {
                Debug.LogError($"AllocateViewID() can't be used for PhotonViews that already have a viewID. This view is: {view}");
                return false;
            }

            view.ViewID = AllocateViewID(LocalPlayer.ActorNumber);
            return true;
        }

        private static int AllocateViewID(int ownerId)
        {
            int viewId;
            do
            {
                int subId = ownerId == 0 ? ++_lastUsedRoomViewSubId : ++_lastUsedViewSubId;
                viewId = ownerId * MAX_VIEW_IDS + subId;
            }
            while (PhotonView.views.ContainsKey(viewId));

            return viewId;
        }

        /// <summary>
        /// Creates the prefab's object with view ids of the owner's (<paramref name="ownerId"/>), announced to the room's other
        /// clients and kept in the room's cache for those who join later; or, with the <paramref name="viewIds"/> another client
        /// announced, the same object here.
        /// </summary>
        private static GameObject NetworkInstantiate(string prefabName, Vector3 position, Quaternion rotation, byte group, object[] data, int ownerId, int[] viewIds)
        {
            var prefab = Resources.Load<GameObject>(prefabName);
            if (prefab == null)
            {
                Debug.LogError($"DefaultPool failed to load \"{prefabName}\". Make sure it's in a \"Resources\" folder. Or use a custom IPunPrefabPool.");
                return null;
            }

            GameObject instance = UnityEngine.Object.Instantiate(prefab, position, rotation);
            instance.name = prefab.name + "(Clone)";
            PhotonView[] views = instance.GetComponentsInChildren<PhotonView>(true);
            bool announce = viewIds == null;
            viewIds ??= views.Select(_ => AllocateViewID(ownerId)).ToArray();
            for (int i = 0; i < views.Length; i++)
            {
                views[i].ViewID = 0;
                views[i].ViewID = viewIds[i];
                views[i].InstantiationData = data;
                views[i].Group = group;
            }

            if (announce)
            {
                var options = new RaiseEventOptions { CachingOption = EventCaching.AddToRoomCache };
                RaiseEvent(INSTANTIATION_EVENT, InstantiationContent(prefabName, position, rotation, group, data, viewIds), options, SendOptions.SendReliable);
            }

            instance.SetActive(true);
            foreach (PhotonView view in views)
            {
                var info = new PhotonMessageInfo(view);
                foreach (IPunInstantiateMagicCallback callback in view.GetComponents<IPunInstantiateMagicCallback>())
                {
                    callback.OnPhotonInstantiate(info);
                }
            }

            return instance;
        }
    }

    public class PhotonView : MonoBehaviour
    {
        internal static readonly Dictionary<int, PhotonView> views = new Dictionary<int, PhotonView>();

        public OwnershipOption OwnershipTransfer = OwnershipOption.Fixed;

        public ViewSynchronization Synchronization = ViewSynchronization.UnreliableOnChange;

        public byte Group;

        private readonly List<object> _callbacks = new List<object>();
        private readonly List<Component> _observed = new List<Component>();
        private int _viewId;

        public int ViewID
        {
            get => _viewId;
            set
            {
                if (_viewId != 0 && views.TryGetValue(_viewId, out PhotonView registered) && registered == this)
                {
                    views.Remove(_viewId);
                }

                _viewId = value;
                OwnerActorNr = value / PhotonNetwork.MAX_VIEW_IDS;
                if (value != 0)
                {
                    LoopbackServer.Touch();
                    views[value] = this;
                }
            }
        }

        public int OwnerActorNr { get; private set; }

        /// <summary>The owner, or the master client for room objects and owners who are not in the room.</summary>
        public int ControllerActorNr
        {
            get
            {
                Room room = PhotonNetwork.CurrentRoom;
                return room != null && (OwnerActorNr == 0 || !room.Players.ContainsKey(OwnerActorNr)) ? room.MasterClientId : OwnerActorNr;
            }
        }

        public bool AmOwner => OwnerActorNr == PhotonNetwork.LocalPlayer.ActorNumber;

        public bool IsMine => ControllerActorNr == PhotonNetwork.LocalPlayer.ActorNumber;

        public object[] InstantiationData { get; set; }

        public static PhotonView Find(int viewID) => views.TryGetValue(viewID, out PhotonView view) && view ? view : null;

        /// <summary>Collects the IPunObservable components of this object and its children.</summary>
        public void FindObservables(bool force = false)
        {
            if (!force && _observed.Count > 0)
            {
                return;
            }

            _observed.Clear();
            _observed.AddRange(GetComponentsInChildren<IPunObservable>(true).OfType<Component>());
        }

        public void AddCallback<T>(T obj) where T : class
        {
            if (!_callbacks.Contains(obj))
            {
                _callbacks.Add(obj);
            }
        }

        public void TransferOwnership(Player newOwner) => TransferOwnership(newOwner.ActorNumber);

        /// <summary>Sent as Photon's ownership event: applied with the owner-change callbacks on a later frame, if the view's option allows it.</summary>
        public void TransferOwnership(int newOwnerId)
        {
            int requester = PhotonNetwork.LocalPlayer.ActorNumber;
            LoopbackServer.Later(() =>
            {
                bool allowed = OwnershipTransfer == OwnershipOption.Takeover
                               || OwnershipTransfer == OwnershipOption.Request && (requester == OwnerActorNr || requester == ControllerActorNr);
                if (!this || !allowed || newOwnerId == OwnerActorNr)
                {
                    return;
                }

                Player previousOwner = FindPlayer(OwnerActorNr);
                OwnerActorNr = newOwnerId;
                Player owner = FindPlayer(newOwnerId);
                foreach (IOnPhotonViewOwnerChange callback in _callbacks.OfType<IOnPhotonViewOwnerChange>().ToList())
                {
                    callback.OnOwnerChange(owner, previousOwner);
                }
            });
        }

        public override string ToString() => $"View {ViewID} on {(this ? gameObject.name : "null")}";

        private static Player FindPlayer(int actorNumber)
        {
            Room room = PhotonNetwork.CurrentRoom;
            return room != null && room.Players.TryGetValue(actorNumber, out Player player) ? player : null;
        }

        private void OnDestroy()
        {
            if (_viewId != 0 && views.TryGetValue(_viewId, out PhotonView registered) && registered == this)
            {
                views.Remove(_viewId);
            }
        }
    }

    public class MonoBehaviourPun : MonoBehaviour
    {
        private PhotonView _photonView;

        public PhotonView photonView => _photonView ? _photonView : _photonView = GetComponentInParent<PhotonView>();
    }
}
