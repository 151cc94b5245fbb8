/*
 * Runs the Explore client's side of a Photon session. It connects to either the cloud or a local
 * offline server, joins the lobby, finds the guide's room by session id, joins it, and then
 * mirrors that room's state into public properties and events. A connect call records the
 * attempted server type in _currentConnectionTarget. OnConnectedToMaster copies that into
 * ServerConnection and joins the lobby. On cloud, OnJoinedLobby raises JoinedPhotonLobby; on
 * offline, it arms a one-shot flag so the next room list continues into
 * ConnectToGuideUsingSessionId with the stored session id. Room lists fill _roomListCache, which
 * the guest and registered-user routines search, validate and join. After joining, OnEvent turns
 * guide events into scenario requests, and OnLeftRoom clears the shared session state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Photon.Pun;
using Photon.Realtime;
using Newtonsoft.Json;
using UnityEngine;
using Echo.Shared;
using Echo.Shared.Api;
using Echo.Scenario;
using Debug = UnityEngine.Debug;
using ExitGames.Client.Photon;
using Hashtable = ExitGames.Client.Photon.Hashtable;

namespace Echo.Networking
{
    /// <summary>
    /// Subclass of EchoMultiplayerSystem; each Photon callback override here also calls the base
    /// implementation where shown, so base bookkeeping still runs after the Explore-specific
    /// handling.
    /// </summary>
    public class ExploreMultiplayerSystem : EchoMultiplayerSystem
    {
        /// <summary>
        /// Set only when a PREPARE_SCENARIO event arrives, deserialized from its JSON string
        /// payload; reset to default in OnLeftRoom.
        /// </summary>
        public ScenarioLoadInfo SharedScenarioLoadInfo { get; private set; }
        
        /// <summary>
        /// Parsed in OnJoinedRoom from the room's DatabaseCredentials JSON; unlike most shared
        /// values it is not reset in OnLeftRoom.
        /// </summary>
        public DatabaseConnectionParameters SharedDatabaseConnectionInfo { get; private set; }
        
        /// <summary>
        /// The server type that has actually reached the master server; it changes only through
        /// UpdateServerConnectionToCurrentTarget, on connect and on disconnect, while
        /// _currentConnectionTarget tracks the attempt in progress.
        /// </summary>
        public ServerConnectionType ServerConnection { get; private set; } = ServerConnectionType.NONE;
        
        /// <summary>
        /// Read from the matched room's listing by either connect routine before the join is
        /// requested, so it is already available when OnJoinedRoom runs.
        /// </summary>
        public AddressableContentInfo SharedAddressableInfo { get; private set; }
        
        /// <summary>
        /// Also filled before joining; OnJoinedRoom builds the analytics user from it, and
        /// OnUserUploadedImageUpdate builds a guest user from it.
        /// </summary>
        public FileContentInfo SharedFileInfo { get; private set; }
        
        /// <summary>
        /// Read from the SubscriptionTier room property on join; set back to NONE in OnLeftRoom.
        /// </summary>
        public SubscriptionTier SharedSubscriptionTier { get; private set; }
        
        /// <summary>
        /// Only ever set to a non-empty string from a PlaythroughIdentifier room property change;
        /// cleared to null in OnLeftRoom.
        /// </summary>
        public string SharedPlayThroughIdentifier { get; private set; }
        
        
        /// <summary>
        /// Taken from the UsesOrganizationLobby room property on join, and read again by
        /// OnReturnToLobby to pick which lobby scene to reload.
        /// </summary>
        public bool CanUseOrganizationLobby { get; private set; }
        
        /// <summary>
        /// The guest routine sets this from the room listing before joining, and OnJoinedRoom
        /// overwrites it from the room properties.
        /// </summary>
        public bool CanUseAI { get; private set; }
        
        /// <summary>
        /// Raised by ConnectToGuideUsingSessionId, then lowered when a routine reports a failure or
        /// when OnJoinedRoom runs.
        /// </summary>
        public bool ConnectingToGuide { get; private set; }
        
        /// <summary>
        /// True only between EndConnectionWithGuide and the OnLeftRoom callback that follows it.
        /// </summary>
        public bool IsLeavingGuide { get; private set; }
        
        /// <summary>
        /// Assigned only after all room checks pass, just before the fade and join request.
        /// </summary>
        public string SessionId { get; private set; } = null;

        /// <summary>
        /// Events raised from the Photon callbacks below; all use null-conditional invocation, so
        /// having no subscribers is allowed.
        /// </summary>
        public event Action JoinedPhotonLobby;
        public event Action<LobbySceneLoadType> LobbySceneLoadEvent;
        public event Action<Hashtable> LocalPlayerPropertiesUpdated;
        public event Action GuideLeftRoom;
        public event Action<Player> ExploreLeftRoom;
        public event Action<Player> ExploreJoinedRoom;
        public event Action<ConnectToGuideResult> GuideConnectionStatusChanged;
        public event Action<ScenarioStateChangeRequest> ScenarioStateChangeRequested;
        public event Action<ServerConnectionType> ServerConnectionUpdated;

        /// <summary>
        /// When enabled, OnRoomListUpdate joins the first listed room directly, bypassing the
        /// session id lookup and the room cache.
        /// </summary>
        [SerializeField]
        private bool _ignoreSessionId;
        
        /// <summary>
        /// Accumulates room list updates so that the connect routines can search rooms by custom
        /// property at any later time.
        /// </summary>
        private readonly RoomList _roomListCache = new RoomList();
        
        /// <summary>
        /// Records which server a connection was started toward. It guards against repeated connect
        /// calls and is reset to NONE on disconnect or when a connect call fails to start.
        /// </summary>
        private ServerConnectionType _currentConnectionTarget;
        /// <summary>
        /// Kept so the offline flow can continue with the same session id once the lobby's first
        /// room list arrives.
        /// </summary>
        private string _offlineSessionId;
        /// <summary>
        /// One-shot flag. It is set when the offline lobby is joined and cleared by the next room
        /// list update or by a disconnect.
        /// </summary>
        private bool _awaitingOfflineRoomList;

        /// <summary>
        /// PlayerPrefs key that remembers the organization whose guest content was last evaluated;
        /// see EvaluateCache.
        /// </summary>
        private const string LATEST_CONTENT_ORGANIZATION_NAME_KEY = "LatestContentStorageName";

        /// <summary>
        /// True when in a room holding exactly two players, that is, the guide (actor 1) plus a
        /// single Explore client.
        /// </summary>
        public bool IsOnlyExploreInRoom => PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom.PlayerCount == 2;

        #region Multiplayer Session Logic

        /// <summary>
        /// Ignores the call if already connected or if a cloud connection is already underway. A
        /// second call during the handshake therefore does not start a parallel connection.
        /// </summary>
        public void ConnectToCloudServer()
        {
            if (PhotonNetwork.IsConnectedAndReady)
            {
                Debug.LogWarning("[Multiplayer] Already connected to cloud server");
                return;
            }

            if (_currentConnectionTarget == ServerConnectionType.CLOUD)
            {
                Debug.LogWarning("[Multiplayer] Already connecting to cloud server");
                return;
            }
            
            Debug.Log("[Multiplayer] Starting connection with cloud server");
            // A false result means Photon did not start connecting; the target falls back to NONE
            // so a later call can try again.
            var connectionResult = PhotonNetwork.ConnectUsingSettings();
            _currentConnectionTarget = connectionResult
                ? ServerConnectionType.CLOUD
                : ServerConnectionType.NONE;
        }
        
        /// <summary>
        /// Logs a warning and does nothing if the client is not connected and ready, so calling
        /// this mid-handshake has no effect; use DisconnectFromCloudServerWhenReady for that case.
        /// </summary>
        public void DisconnectFromCloudServer()
        {
            if (!PhotonNetwork.IsConnectedAndReady)
            {
                Debug.LogWarning("[Multiplayer] Cannot disconnect. Not connected to the cloud server");
                return;
            }

            PhotonNetwork.Disconnect();
        }
        
        /// <summary>
        /// Lets a disconnect be requested while a connection is still being set up; see
        /// WaitForReadyThenDisconnectFromCloudServer for the wait limit.
        /// </summary>
        public void DisconnectFromCloudServerWhenReady()
        {
            StartCoroutine(WaitForReadyThenDisconnectFromCloudServer());
        }

        /// <summary>
        /// The guard checks only the recorded target, not the live client state. A failed start
        /// resets the target to NONE, which allows a retry.
        /// </summary>
        public void ConnectToOfflineServerUsingSessionId(string sessionId)
        {
            if (_currentConnectionTarget == ServerConnectionType.OFFLINE)
            {
                Debug.LogWarning("[Multiplayer] Already connecting to offline server");
                return;
            }
            
            // The server address is derived from the session id itself, so the same id both
            // locates the offline server and later identifies the guide's room.
            var localIpAddress = ConnectionUtility.GetLocalIpAddressFromSessionId(sessionId);

            Debug.Log("[Multiplayer] Starting Connection with offline server");
            // Connects to the derived address on port 5055 with an empty app id.
            var connectionResult = PhotonNetwork.ConnectToMaster(localIpAddress, 5055, string.Empty);
            _currentConnectionTarget = connectionResult
                ? ServerConnectionType.OFFLINE
                : ServerConnectionType.NONE;

            // Stored regardless of the connect result; OnRoomListUpdate reads it once the offline
            // lobby delivers its first room list.
            _offlineSessionId = sessionId;
        }

        /// <summary>
        /// Both routines search _roomListCache, so this only finds a room after at least one room
        /// list update has arrived in the lobby. For any other user type, only a warning is logged.
        /// </summary>
        public void ConnectToGuideUsingSessionId(string sessionId)
        {
            ConnectingToGuide = true;
            
            Debug.Log("[Multiplayer] Connecting to room using session id: " + sessionId);
            switch (EchoExplore.UserType)
            {
                case ExploreUserType.GUEST:
                    StartCoroutine(ConnectToGuideSessionAsGuestRoutine(sessionId));
                    break;
                case ExploreUserType.REGISTERED:
                    StartCoroutine(ConnectToGuideSessionAsUserRoutine(sessionId));
                    break;
                default:
                    Debug.LogWarning($"Tried connecting to guide with unknown user type: {EchoExplore.UserType}");
                    break;
            }
        }

        /// <summary>
        /// Leaves room and performs non-network specific session state resetting
        /// </summary>
        public void EndConnectionWithGuide()
        {
            Debug.Log("[Multiplayer] Leaving Room");
            IsLeavingGuide = true;
            PhotonNetwork.LeaveRoom();
        }
        
        #endregion
        
        #region Photon Callbacks
        
        public override void OnConnectedToMaster()
        {
            Debug.Log("[Multiplayer] Connected to master server, attempting to join lobby");
            // Runs before JoinLobby so that OnJoinedLobby sees the new ServerConnection value when
            // choosing between cloud and offline behavior.
            UpdateServerConnectionToCurrentTarget();
            base.OnConnectedToMaster();
            PhotonNetwork.JoinLobby();
        }

        public override void OnDisconnected(DisconnectCause cause)
        {
            Debug.Log($"[Multiplayer] Disconnected from server. Cause: {cause}");
            // Guest sessions clear the image and video runtime caches on every disconnect;
            // registered users keep theirs.
            if (EchoExplore.UserType == ExploreUserType.GUEST)
            {
                EchoExplore.images.ClearRuntimeCache();   
                EchoExplore.videos.ClearRuntimeCache();   
            }

            // Resetting the target lets both connect methods pass their guards again, and clearing
            // the flag stops a stale offline join from firing on a later room list.
            _currentConnectionTarget = ServerConnectionType.NONE;
            _awaitingOfflineRoomList = false;
            UpdateServerConnectionToCurrentTarget();
            base.OnDisconnected(cause);
        }

        public override void OnLeftRoom()
        {
            Debug.Log("[Multiplayer] Left Room");

            // Order matters here: the scenes are reset and analytics are shut down before the
            // shared properties below are cleared.
            EchoExplore.ResetScenesAfterLeavingRoom();
            
            EchoExplore.analytics.DeInitialize();
            
            var fader = EchoExplore.screen.Fade;
            if (!fader.IsFadedIn)
            {
                fader.FadeScreen(true, false);
            }
            
            // Spawn point -1 is written to the local player's properties when leaving.
            PUNSession.SetIntValue(PhotonNetwork.LocalPlayer, "PlayerSpawnPointId", -1, true);

            base.OnLeftRoom();
            
            IsLeavingGuide = false;
            CanUseAI = false;
            CanUseOrganizationLobby = false;

            SharedScenarioLoadInfo = default;

            SharedFileInfo = default;
            
            SharedAddressableInfo = default;

            SessionId = null;

            SharedSubscriptionTier = SubscriptionTier.NONE;
            
            SharedPlayThroughIdentifier = null;
        }

        public override void OnJoinedLobby()
        {
            Debug.Log("[Multiplayer] Joined Lobby");
            // On cloud, listeners are told the lobby is ready. On offline, nothing is raised here;
            // the join continues from OnRoomListUpdate once rooms are listed.
            switch (ServerConnection)
            {
                case ServerConnectionType.CLOUD:
                    JoinedPhotonLobby?.Invoke();
                    break;
                case ServerConnectionType.OFFLINE:
                    _awaitingOfflineRoomList = true;
                    break;
                default:
                    break;
            }
        }

        public override void OnJoinedRoom()
        {
            // Cleared first, so the flag is already down while the lobby scene load below runs.
            ConnectingToGuide = false;
            
            Debug.Log("[Multiplayer] Joined room EchoRoom");
            CanUseOrganizationLobby = PUNSession.GetRoomProperty<bool>("UsesOrganizationLobby");
            if (CanUseOrganizationLobby)
            {
                Debug.Log("[Multiplayer] Can use organization lobby, replacing default lobby with organization lobby");
                
                // With an organization lobby, the lobby-loaded event is raised only when the
                // replacement finishes, through the callback; otherwise it is raised at once.
                EchoExplore.ReplaceDefaultLobbyWithOrganizationLobby(OnLobbySceneLoadedFirstTime);
            }
            else
            {
                OnLobbySceneLoadedFirstTime();
            }

            CanUseAI = PUNSession.GetRoomProperty<bool>("UsesAIFeatures");
            if (CanUseAI)
            {
                // Each AI service is initialized only once per process. Rejoining a room skips
                // initialization when the service is already set up, and the async calls are not
                // awaited.
                if (!EchoExplore.ai.InitializedOpenAI)
                {
                    // The room property holds an encrypted string, which is decrypted before being
                    // passed on.
                    string key = EncryptionUtility.DecryptString(PUNSession.GetRoomProperty<string>("AIChatFeatureKey"));
                    EchoExplore.ai.InitializeOpenAIAsync(key);
                }

                if (!EchoExplore.ai.InitializedElevenLabs)
                {
                    string key = EncryptionUtility.DecryptString(PUNSession.GetRoomProperty<string>("AIVoiceFeatureKey"));
                    EchoExplore.ai.InitializeElevenLabsAsync(key);
                }
            }

            string databaseCredentialJson = PUNSession.GetRoomProperty<string>("DatabaseCredentials");
            SharedDatabaseConnectionInfo = StringUtility.FromJsonToObject<DatabaseConnectionParameters>(databaseCredentialJson);

            // Depends on SharedFileInfo having been filled by a connect routine before the join; a
            // room joined through the ignore-session-id path carries whatever SharedFileInfo was
            // previously stored.
            UserInOrganization analyticsUser = new UserInOrganization()
                .SetProperties(SharedFileInfo)
                .SetProperties(SharedDatabaseConnectionInfo);
            EchoExplore.analytics.Initialize(analyticsUser);

            SharedSubscriptionTier = PUNSession.GetRoomProperty<SubscriptionTier>("SubscriptionTier");
            
            base.OnJoinedRoom();
        }

        public override void OnJoinRandomFailed(short returnCode, string message)
        {
            Debug.Log("[Explore] Failed to join room -> " + message);
        }

        public override void OnRoomPropertiesUpdate(Hashtable propertiesThatChanged)
        {
            // The identifier is stored before the base handler runs, so anything reacting in the
            // base class already sees the new value.
            StoreSharedPlayThroughIdentifierFromChangedRoomPropertiesIfPossible(propertiesThatChanged);
            
            base.OnRoomPropertiesUpdate(propertiesThatChanged);
        }

        public override void OnPlayerPropertiesUpdate(Player targetPlayer, Hashtable changedProps)
        {
            int actorId = targetPlayer.ActorNumber;
            // Actor number 1 is treated as the guide throughout this class.
            bool isGuide = actorId == 1;
            if (isGuide)
            {
                // The raw value is cast straight to ScenarioPlayMode. For example, INDIVIDUAL
                // gives false and hides the other players; any other mode shows them.
                if (changedProps.TryGetValue("ScenarioPlayMode", out object rawScenarioPlayModeValue))
                {
                    ScenarioPlayMode scenarioPlayMode = (ScenarioPlayMode)rawScenarioPlayModeValue;
                    bool enableAllButLocalPlayer = scenarioPlayMode != ScenarioPlayMode.INDIVIDUAL;
                    EchoExplore.players.EnableAllButLocalPlayer(enableAllButLocalPlayer);
                }
            }
            else
            {
                // Property changes of the local non-guide player are forwarded to listeners;
                // changes of other Explore players are ignored.
                bool isLocalPlayer = actorId == PhotonNetwork.LocalPlayer.ActorNumber;
                if (isLocalPlayer)
                {
                    LocalPlayerPropertiesUpdated?.Invoke(changedProps);
                }
            }
        }

        public override void OnPlayerLeftRoom(Player otherPlayer)
        {
            // Guide departures are not reported here; they are handled through
            // OnMasterClientSwitched.
            if (otherPlayer.ActorNumber == 1)
            {
                return;
            }

            ExploreLeftRoom?.Invoke(otherPlayer);
        }

        public override void OnPlayerEnteredRoom(Player newPlayer)
        {
            // Only non-guide arrivals are reported to listeners.
            if (newPlayer.ActorNumber == 1)
            {
                return;
            }

            ExploreJoinedRoom?.Invoke(newPlayer);
        }
        
        /// <summary>
        /// Any master client change is read as the guide having gone: listeners are told, and the
        /// client leaves the room too.
        /// </summary>
        public override void OnMasterClientSwitched(Player newMasterClient)
        {
            GuideLeftRoom?.Invoke();
            EndConnectionWithGuide();
        }
        
        public override void OnRoomListUpdate(List<RoomInfo> roomList)
        {
            Debug.Log("[Multiplayer] Room List Update");
            var currentState = PhotonNetwork.NetworkClientState;
            // This bypass applies only while in the lobby; it does not update the cache and does
            // not consume the offline flag.
            if (_ignoreSessionId && currentState == ClientState.JoinedLobby)
            {
                OnIgnoreSessionIdAndJoinFirstRoom(roomList);
                return;
            }
            
            _roomListCache.Update(roomList);

            // The flag is cleared before the connect call, so later room list updates do not start
            // a second connection attempt.
            if (_awaitingOfflineRoomList)
            {
                _awaitingOfflineRoomList = false;
                ConnectToGuideUsingSessionId(_offlineSessionId);
            }
        }

        private void OnLobbySceneLoadedFirstTime()
        {
            LobbySceneLoadEvent?.Invoke(LobbySceneLoadType.LOADED);
        }
        
        #endregion
        
        #region Network Event Handlers

        protected override void OnEvent(EventData data)
        {
            // The raw event code is cast to MultiplayerEvent; codes with no case below fall
            // through the switch and are ignored.
            MultiplayerEvent code = (MultiplayerEvent)data.Code;
            switch (code)
            {
                case MultiplayerEvent.PREPARE_SCENARIO:
                    // The payload must be a JSON string. Load info is stored before the pre-scene
                    // loads, so listeners of the request below can read it.
                    SharedScenarioLoadInfo = JsonConvert.DeserializeObject<ScenarioLoadInfo>((string)data.CustomData);
                    EchoExplore.LoadPreScene();
                    ScenarioStateChangeRequested?.Invoke(ScenarioStateChangeRequest.SCENARIO_PREPARATION_STARTED);
                    break;
                case MultiplayerEvent.START_SCENARIO_SCENE_LOAD:
                    ScenarioStateChangeRequested?.Invoke(ScenarioStateChangeRequest.SCENARIO_LOAD_STARTED);
                    break;
                case MultiplayerEvent.STARTED_SCENARIO:
                    ScenarioStateChangeRequested?.Invoke(ScenarioStateChangeRequest.SCENARIO_STARTED);
                    break;
                case MultiplayerEvent.STOPPED_SCENARIO:
                    ScenarioStateChangeRequested?.Invoke(ScenarioStateChangeRequest.SCENARIO_STOPPED);
                    break;
                case MultiplayerEvent.RELOADED_SCENARIO:
                    ScenarioStateChangeRequested?.Invoke(ScenarioStateChangeRequest.SCENARIO_RELOADED);
                    break;
                case MultiplayerEvent.RETURN_TO_LOBBY:
                    OnReturnToLobby();
                    break;
                case MultiplayerEvent.PAUSED_SCENARIO:
                    ScenarioStateChangeRequested?.Invoke(ScenarioStateChangeRequest.SCENARIO_PAUSED);
                    break;
                case MultiplayerEvent.CONTINUED_SCENARIO:
                    ScenarioStateChangeRequested?.Invoke(ScenarioStateChangeRequest.SCENARIO_CONTINUED);
                    break;
                case MultiplayerEvent.USER_UPLOADED_IMAGE_UPDATE:
                    OnUserUploadedImageUpdate(data);
                    break;
            }
        }

        #endregion
        
        #region Offline Session Connection Logic

        /// <summary>
        /// Registered-user join. The room stores its session id encrypted, so the plain id is
        /// encrypted the same way and compared against the cached property values.
        /// </summary>
        private IEnumerator ConnectToGuideSessionAsUserRoutine(string sessionId)
        {
            var encryptedSessionId = EncryptionUtility.EncryptString(sessionId);
            var compatibleRoom = _roomListCache.FindRoomWithCustomProperty("SessionId", encryptedSessionId);
            if (compatibleRoom == null)
            {
                // Each failure waits one frame before raising the status event, so the event never
                // fires inside the caller's ConnectToGuideUsingSessionId call.
                yield return null;
                GuideConnectionStatusChanged?.Invoke(ConnectToGuideResult.INVALID_SESSION_ID);
                ConnectingToGuide = false;
                yield break;
            }

            // Performs the version, capacity, scenario and voice checks, in that order.
            if (!DetermineRoomValidity(compatibleRoom, out ConnectToGuideResult error))
            {
                yield return null;
                GuideConnectionStatusChanged?.Invoke(error);
                ConnectingToGuide = false;
                yield break;
            }

            string addressableContentInfoJson = PUNSession.GetProperty<string>(compatibleRoom, "AddressableContentInfo");
            AddressableContentInfo addressableContentInfo =
                AddressableContentInfo.FromJson(addressableContentInfoJson);

            SharedAddressableInfo = addressableContentInfo;
            
            string fileContentInfoJson = PUNSession.GetProperty<string>(compatibleRoom, "FileContentInfo");
            FileContentInfo fileContentInfo = StringUtility.FromJsonToObject<FileContentInfo>(fileContentInfoJson);

            SharedFileInfo = fileContentInfo;

            // A registered user may only join a room whose file content belongs to the user's own
            // organization. The shared addressable and file info are already set even when this
            // check fails.
            if (EchoExplore.authentication.currentUser.organization != SharedFileInfo.organization)
            {
                yield return null;
                GuideConnectionStatusChanged?.Invoke(ConnectToGuideResult.ORGANIZATION_MISMATCH);
                ConnectingToGuide = false;
                yield break;
            }
            
            
            SessionId = sessionId;
            
            // The stored colour is decrypted and prefixed with "#" before parsing as an HTML
            // colour; an unparsable value keeps the current colour and only logs.
            string organisationCustomColor = EncryptionUtility.DecryptString(PUNSession.GetProperty<string>(compatibleRoom, "OrganisationColor"));
            
            if (ColorUtility.TryParseHtmlString("#" + organisationCustomColor, out var color))
            {
                EchoExplore.colorPresets.SetOrganizationColor(color);
            }
            else
            {
                Debug.LogWarning("No valid organisation color found for session " + sessionId + ", html color: " + organisationCustomColor);
            }

            string language = EncryptionUtility.DecryptString(PUNSession.GetProperty<string>(compatibleRoom, "Language"));
            EchoExplore.localization.SetLanguage(language);

            // The screen fades out fully before the join is requested.
            yield return EchoExplore.screen.Fade.FadeScreenRoutine(false);

            PhotonNetwork.JoinRoom(compatibleRoom.Name);
            // SUCCESS means the join was requested; the room itself is entered later, in
            // OnJoinedRoom.
            GuideConnectionStatusChanged?.Invoke(ConnectToGuideResult.SUCCESS);
        }

        /// <summary>
        /// Guest join. Unlike the user routine, it reports early failures in the same frame, has no
        /// organization check, reads CanUseAI from the listing, and first evaluates cached guest
        /// content.
        /// </summary>
        private IEnumerator ConnectToGuideSessionAsGuestRoutine(string sessionId)
        {
            string encryptedSessionId = EncryptionUtility.EncryptString(sessionId);
            RoomInfo compatibleRoom = _roomListCache.FindRoomWithCustomProperty("SessionId", encryptedSessionId);
            if (compatibleRoom == null)
            {
                GuideConnectionStatusChanged?.Invoke(ConnectToGuideResult.INVALID_SESSION_ID);
                ConnectingToGuide = false;
                yield break;
            }

            if (!DetermineRoomValidity(compatibleRoom, out ConnectToGuideResult error))
            {
                GuideConnectionStatusChanged?.Invoke(error);
                ConnectingToGuide = false;
                yield break;
            }

            string addressableContentInfoJson = PUNSession.GetProperty<string>(compatibleRoom, "AddressableContentInfo");
            AddressableContentInfo addressableContentInfo =
                AddressableContentInfo.FromJson(addressableContentInfoJson);

            SharedAddressableInfo = addressableContentInfo;
            
            string fileContentInfoJson = PUNSession.GetProperty<string>(compatibleRoom, "FileContentInfo");
            FileContentInfo fileContentInfo = StringUtility.FromJsonToObject<FileContentInfo>(fileContentInfoJson);

            SharedFileInfo = fileContentInfo;

            bool canUseAI = PUNSession.GetProperty<bool>(compatibleRoom, "UsesAIFeatures");
            CanUseAI = canUseAI;

            // The guest user is built only from the room's file info, so the content check runs
            // against the guide's organization.
            UserInOrganization guestEvaluateUser = UserInOrganization.Guest()
                .SetProperties(SharedFileInfo);
            
            ExploreAddressableGuestContentEvaluator evaluator = EvaluateCache(guestEvaluateUser);
            // The coroutine yields on the evaluator, and ContentMismatch is read only after that
            // yield returns.
            yield return evaluator;

            if (evaluator.ContentMismatch)
            {
                GuideConnectionStatusChanged?.Invoke(ConnectToGuideResult.CONTENT_MISMATCH);
                ConnectingToGuide = false;
                yield break;
            }
            
            
            SessionId = sessionId;
            
            string organisationCustomColor = EncryptionUtility.DecryptString(PUNSession.GetProperty<string>(compatibleRoom, "OrganisationColor"));
            
            if (ColorUtility.TryParseHtmlString("#" + organisationCustomColor, out var color))
            {
                EchoExplore.colorPresets.SetOrganizationColor(color);
            }
            else
            {
                Debug.LogWarning("No valid organisation color found for session " + sessionId + ", html color: " + organisationCustomColor);
            }

            string language = EncryptionUtility.DecryptString(PUNSession.GetProperty<string>(compatibleRoom, "Language"));
            EchoExplore.localization.SetLanguage(language);

            yield return EchoExplore.screen.Fade.FadeScreenRoutine(false);

            PhotonNetwork.JoinRoom(compatibleRoom.Name);
            GuideConnectionStatusChanged?.Invoke(ConnectToGuideResult.SUCCESS);
        }
        
        /// <summary>
        /// Reads the guide's current play mode and hides the other players only for INDIVIDUAL. The
        /// method returns quietly when the guide has no such property, and it never re-enables
        /// players.
        /// </summary>
        public void DisablePlayerEnabledStateIfIndividualPlayMode()
        {
            if (!PUNSession.TryGetGuideProperty<ScenarioPlayMode>("ScenarioPlayMode", out ScenarioPlayMode currentPlayMode))
            {
                return;
            }
            
            if (currentPlayMode == ScenarioPlayMode.INDIVIDUAL)
            {
                EchoExplore.players.EnableAllButLocalPlayer(false);
            }
        }

        /// <summary>
        /// Returns false with the first failing check's reason, otherwise true with SUCCESS. For
        /// example, a room of 4 players with a MaxPlayers of 4 and matching version yields
        /// MAX_PLAYERS_REACHED, and the scenario and voice checks are not reached.
        /// </summary>
        private bool DetermineRoomValidity(RoomInfo room, out ConnectToGuideResult error)
        {
            error = ConnectToGuideResult.SUCCESS;
            
            // The room's version is stored encrypted and must equal this build's
            // Application.version exactly.
            string appVersion = EncryptionUtility.DecryptString(PUNSession.GetProperty<string>(room, "AppVersion"));
            if (appVersion != Application.version)
            {
                error = ConnectToGuideResult.APP_VERSION_MISMATCH;
                return false;
            }

            if (room.PlayerCount == room.MaxPlayers)
            {
                error = ConnectToGuideResult.MAX_PLAYERS_REACHED;
                return false;
            }

            // Both casts below expect ScenarioIsStarted and VoiceChatReady to be present in the
            // listing as booleans.
            bool hasStartedScenario = (bool)room.CustomProperties["ScenarioIsStarted"];
            if (hasStartedScenario)
            {
                error = ConnectToGuideResult.SCENARIO_ALREADY_STARTED;
                return false;
            }
            
            // A room whose voice chat is not ready yet is reported as still being prepared, not as
            // invalid.
            bool isVoiceChatReady = (bool)room.CustomProperties["VoiceChatReady"];
            if (!isVoiceChatReady)
            {
                error = ConnectToGuideResult.SESSION_BEING_PREPARED;
                return false;
            }
            
            return true;
        }

        /// <summary>
        /// When the helper reports that the remembered organization name differed and was replaced,
        /// the whole runtime cache is cleared before a new evaluator is created.
        /// </summary>
        private ExploreAddressableGuestContentEvaluator EvaluateCache(UserInOrganization sharedUser)
        {
            if (PlayerPrefUtility.TryUpdateValue(LATEST_CONTENT_ORGANIZATION_NAME_KEY, sharedUser.organization, out string lastOrganizationName))
            {
                Debug.Log($"[ExploreMultiplayer] Changed content organization from {lastOrganizationName} to {sharedUser.organization}. Clearing cache.");
                EchoApp.ClearRuntimeCache();                
            }

            Debug.Log("Checking addressable content...");
            return new ExploreAddressableGuestContentEvaluator(sharedUser);
        }

        #endregion
        
        #region Network Event Handler Actions

        private void OnReturnToLobby()
        {
            // RELOADING is always raised first; the matching RELOADED comes later, and the path it
            // takes depends on the current state.
            LobbySceneLoadEvent?.Invoke(LobbySceneLoadType.RELOADING);

            // With a loaded or stopped scenario, its scenes are unloaded and a lobby is loaded;
            // RELOADED is raised only from OnRejoinedLobby after the load and fade-in.
            if (EchoExplore.CurrentState == ExploreState.LOADED_SCENARIO ||
                EchoExplore.CurrentState == ExploreState.STOPPED_SCENARIO)
            {
                EchoExplore.UnloadScenarioScenes();

                if (CanUseOrganizationLobby)
                {
                    EchoExplore.LoadOrganizationLobbyScene(OnRejoinedLobby);
                }
                else
                {
                    EchoExplore.LoadDefaultLobbyScene(OnRejoinedLobby);
                }

                return;
            }
            else if (EchoExplore.CurrentState == ExploreState.PREPARED_SCENARIO)
            {
                EchoExplore.UnloadPreScene();
            }
            
            LobbySceneLoadEvent?.Invoke(LobbySceneLoadType.RELOADED);
        }

        /// <summary>
        /// Only the first listed room is looked at. Its name must start with EchoRoom, and it is
        /// checked for capacity and a started scenario, but not for version or voice chat
        /// readiness.
        /// </summary>
        private void OnIgnoreSessionIdAndJoinFirstRoom(List<RoomInfo> roomList)
        {
            if (roomList.Count == 0)
            {
                return;
            }

            var room = roomList[0];
            if (room.Name.StartsWith("EchoRoom"))
            {
                if (room.PlayerCount == room.MaxPlayers)
                {
                    Debug.LogWarning("[Multiplayer] Found room but it was full.");
                    GuideConnectionStatusChanged?.Invoke(ConnectToGuideResult.MAX_PLAYERS_REACHED);
                    return;
                }
                
                bool hasStartedScenario = (bool)room.CustomProperties["ScenarioIsStarted"];
                if (hasStartedScenario)
                {
                    Debug.LogWarning("[Multiplayer] Found room but the scenario has started.");
                    GuideConnectionStatusChanged?.Invoke(ConnectToGuideResult.SCENARIO_ALREADY_STARTED);
                    return;
                }

                PhotonNetwork.JoinRoom(room.Name);
            }
            else
            {
                Debug.Log("[Multiplayer] Found room with different name -> This should not happen.");
            }
        }
        
        /// <summary>
        /// Invoked after a lobby scene reload. RELOADED is raised and the network is told the lobby
        /// has loaded only once the fade-in completes.
        /// </summary>
        private void OnRejoinedLobby()
        {
            EchoExplore.screen.Fade.FadeScreen(true, false, () =>
            {
                LobbySceneLoadEvent?.Invoke(LobbySceneLoadType.RELOADED);

                EchoNetwork.RaiseLobbyLoadedForExplore();
            });
        }

        private void OnUserUploadedImageUpdate(EventData data)
        {
            // The payload is a JSON array of file names. For example, ["a.png","b.png"] downloads
            // those two images as user-uploaded images.
            string[] filesToUpdate = JsonConvert.DeserializeObject<string[]>(data.CustomData.ToString());
            Debug.Log($"Guide Detected {filesToUpdate.Length} new files: {string.Join(", ", filesToUpdate)}. Downloading...");

            // An authenticated user downloads with their own account; otherwise a guest built from
            // the room's file info is used.
            var userUsedToLaunch = EchoExplore.authentication.HasAuthenticatedUser
                ? EchoExplore.authentication.currentUser
                : UserInOrganization.Guest().SetProperties(SharedFileInfo);
            EchoExplore.images.DownloadImages(userUsedToLaunch, ImageType.UserUploadedImage, filesToUpdate);
        }

        /// <summary>
        /// Missing, non-string and empty values are all ignored, so an empty property never clears
        /// a previously stored identifier.
        /// </summary>
        private void StoreSharedPlayThroughIdentifierFromChangedRoomPropertiesIfPossible(Hashtable propertiesThatChanged)
        {
            if (!propertiesThatChanged.TryGetValue("PlaythroughIdentifier", out object empty))
            {
                return;
            }
            
            string id = empty as string;
            if (id == null)
            {
                return;
            }

            if (id == string.Empty)
            {
                return;
            }

            SharedPlayThroughIdentifier = id;
        }
        
        #endregion

        #region States

        private void UpdateServerConnectionToCurrentTarget()
        {
            // Publishes whatever target is recorded. On disconnect this is NONE, because
            // OnDisconnected resets the target first.
            ServerConnection = _currentConnectionTarget;
            ServerConnectionUpdated?.Invoke(ServerConnection);
        }

        /// <summary>
        /// Polls once per frame until the client is connected and ready or 5 seconds of Time.time
        /// have passed; it then disconnects, which only logs a warning if the client is still not
        /// ready.
        /// </summary>
        private IEnumerator WaitForReadyThenDisconnectFromCloudServer()
        {
            float startTime = Time.time;
            while (!PhotonNetwork.IsConnectedAndReady && Time.time - startTime < 5.0f)
            {
                yield return null;
            }

            DisconnectFromCloudServer();
        }
        #endregion
    }

    /// <summary>
    /// Storage and API settings for an organization. It is read from a room's FileContentInfo JSON,
    /// or built from a user.
    /// </summary>
    public struct FileContentInfo
    {
        public string organization;
        public string fileStorageName;
        public string fileStorageSasToken;
        public string fileStorageEnvironment;
        public string fileStorageUrl;
        public string apiUrl;
        public string streamingApiUrl;
        public string apiAccessToken;

        /// <summary>
        /// Only the organization field decides validity; the other fields may be empty.
        /// </summary>
        public bool IsValid()
        {
            return !string.IsNullOrEmpty(organization);
        }

        /// <summary>
        /// Copies the user's fields one to one; licensetype is stored as fileStorageEnvironment.
        /// </summary>
        public FileContentInfo(UserInOrganization user)
        {
            organization = user.organization;
            fileStorageName = user.storage;
            fileStorageSasToken = user.blob_storage_sas_token;
            fileStorageEnvironment = user.licensetype;
            fileStorageUrl = user.blob_storage_url;
            apiUrl = user.api_url;
            streamingApiUrl = user.streaming_api_url;
            apiAccessToken = user.api_access_token;
        }
        
        /// <summary>
        /// Serializes all public fields with Json.NET. When encrypt is true, the whole JSON text is
        /// replaced by its encrypted string.
        /// </summary>
        public string ToJson(bool encrypt)
        {
            string rawJson = JsonConvert.SerializeObject(this);
            if (encrypt)
            {
                rawJson = EncryptionUtility.EncryptString(rawJson);
            }

            return rawJson;
        }
    }
}
