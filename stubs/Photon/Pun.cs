// Stand-in for Photon PUN (Photon.Pun): PhotonNetwork over the loopback server, PhotonView ownership, ids and serialization, network instantiation from Resources, the animator view.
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

        /// <summary>The stand-in's own event that carries a view's observed values from the client that controls it to the others.</summary>
        internal const byte SERIALIZATION_EVENT = 201;

        /// <summary>The network objects here, created on this client or another, with the actor number of their creator (0: the room's).</summary>
        private static readonly Dictionary<GameObject, int> _instantiated = new Dictionary<GameObject, int>();

        private static LoadBalancingClient _client;
        private static int _lastUsedViewSubId;
        private static int _lastUsedRoomViewSubId;
        private static double _nextSendTime;

        static PhotonNetwork()
        {
            LoopbackServer.Resetting += () =>
            {
                _client = null;
                _lastUsedViewSubId = 0;
                _lastUsedRoomViewSubId = 0;
                _nextSendTime = 0;
                _instantiated.Clear();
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
            client.PlayerLeft += OnPlayerLeft;
            return client;
        }

        /// <summary>
        /// Creates or removes here the network objects that another client of the room created or removed, and reads the
        /// observed values that the client controlling a view sent into this client's copy of it.
        /// </summary>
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
            else if (data.Code == SERIALIZATION_EVENT && PhotonView.Find((int)((object[])data.CustomData)[0]) is PhotonView observed && !observed.IsMine)
            {
                observed.Deserialize((object[])((object[])data.CustomData)[1]);
            }
        }

        /// <summary>
        /// Once a send interval, as PUN's handler does: each view that this client controls and synchronizes sends the
        /// values its observed components write to the room's clients of its interest group.
        /// </summary>
        internal static void RunViewUpdate()
        {
            if (_client == null || !InRoom || Time < _nextSendTime)
            {
                return;
            }

            _nextSendTime = Time + 1.0 / SendRate;
            foreach (PhotonView view in PhotonView.views.Values.ToList())
            {
                if (view && view.isActiveAndEnabled && view.IsMine && view.Synchronization != ViewSynchronization.Off && view.Serialize() is object[] values)
                {
                    RaiseEvent(SERIALIZATION_EVENT, new object[] { view.ViewID, values }, new RaiseEventOptions { InterestGroup = view.Group }, SendOptions.SendReliable);
                }
            }
        }

        /// <summary>
        /// As PUN cleans up after a player who leaves the room: the network objects that player created are destroyed here,
        /// and, when this client leaves, all of them.
        /// </summary>
        private static void OnPlayerLeft(int actorNumber, bool local)
        {
            foreach (KeyValuePair<GameObject, int> instance in _instantiated.ToList())
            {
                if (!instance.Key || local || instance.Value == actorNumber)
                {
                    _instantiated.Remove(instance.Key);
                    UnityEngine.Object.Destroy(instance.Key);
                }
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

            _instantiated[instance] = viewIds.FirstOrDefault() / MAX_VIEW_IDS;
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
        private object[] _lastSent;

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

        /// <summary>
        /// The values the observed components write, or null when there is nothing to send: no observed component, or, but
        /// for Unreliable, the same values as last sent.
        /// </summary>
        internal object[] Serialize()
        {
            var values = new List<object>();
            if (!Observe(new PhotonStream(true, values)))
            {
                return null;
            }

            bool unchanged = Synchronization != ViewSynchronization.Unreliable && _lastSent != null && _lastSent.SequenceEqual(values);
            _lastSent = values.ToArray();
            return unchanged ? null : _lastSent;
        }

        /// <summary>The observed components read the values of the client that controls the view, in the order it wrote them.</summary>
        internal void Deserialize(object[] values) => Observe(new PhotonStream(false, values.ToList()));

        private bool Observe(PhotonStream stream)
        {
            FindObservables();
            var info = new PhotonMessageInfo(this);
            foreach (IPunObservable observable in _observed.Where(component => component).OfType<IPunObservable>())
            {
                observable.OnPhotonSerializeView(stream, info);
            }

            return _observed.Count > 0;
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

    /// <summary>Synchronizes the chosen layer weights and parameters of the Animator on its object from the client that controls the view.</summary>
    public class PhotonAnimatorView : MonoBehaviourPun, IPunObservable
    {
        public enum ParameterType
        {
            Float = 1,
            Int = 3
        }

        public enum SynchronizeType
        {
            Disabled = 0,
            Discrete = 1
        }

        private readonly List<int> _layers = new List<int>();
        private readonly Dictionary<string, ParameterType> _parameters = new Dictionary<string, ParameterType>();

        public void SetLayerSynchronized(int layerIndex, SynchronizeType synchronizeType)
        {
            _layers.Remove(layerIndex);
            if (synchronizeType != SynchronizeType.Disabled)
            {
                _layers.Add(layerIndex);
            }
        }

        public void SetParameterSynchronized(string name, ParameterType type, SynchronizeType synchronizeType)
        {
            _parameters.Remove(name);
            if (synchronizeType != SynchronizeType.Disabled)
            {
                _parameters[name] = type;
            }
        }

        public void OnPhotonSerializeView(PhotonStream stream, PhotonMessageInfo info)
        {
            var animator = GetComponent<Animator>();
            foreach (int layer in _layers)
            {
                if (stream.IsWriting)
                {
                    stream.SendNext(animator.GetLayerWeight(layer));
                }
                else
                {
                    animator.SetLayerWeight(layer, (float)stream.ReceiveNext());
                }
            }

            foreach (KeyValuePair<string, ParameterType> parameter in _parameters)
            {
                if (stream.IsWriting)
                {
                    stream.SendNext(parameter.Value == ParameterType.Float ? animator.GetFloat(parameter.Key) : (object)animator.GetInteger(parameter.Key));
                }
                else if (parameter.Value == ParameterType.Float)
                {
                    animator.SetFloat(parameter.Key, (float)stream.ReceiveNext());
                }
                else
                {
                    animator.SetInteger(Animator.StringToHash(parameter.Key), (int)stream.ReceiveNext());
                }
            }
        }
    }
}
