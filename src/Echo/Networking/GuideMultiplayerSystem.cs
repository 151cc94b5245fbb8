using System;
using System.Collections.Generic;
using System.Linq;
using Echo.Scenario;
using Echo.Shared.Api;
using Echo.VoiceChat;
using ExitGames.Client.Photon;
using Newtonsoft.Json;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Hashtable = ExitGames.Client.Photon.Hashtable;

namespace Echo.Networking
{
    /// <summary>
    /// Hosts the guide's session: once the organisation's content is loaded it creates the session's room, with the
    /// properties the explores check before they join, and it follows the explores through preparing, loading and
    /// initializing each scenario.
    /// </summary>
    public class GuideMultiplayerSystem : EchoMultiplayerSystem
    {
        private const string ROOM_NAME_PREFIX = "EchoRoom";

        [SerializeField, Tooltip("The most players a session admits, the guide included. 0 admits any number.")]
        private int _maxPlayers;

        [SerializeField, Tooltip("Participants that are simulated when no explore is connected, to run a scenario alone.")]
        private int _fakePlayerCount;

        private readonly HashSet<int> _exploresInLobby = new HashSet<int>();
        private readonly HashSet<int> _exploresPrepared = new HashSet<int>();
        private readonly HashSet<int> _exploresLoadedScenario = new HashSet<int>();
        private readonly HashSet<int> _exploresInitialized = new HashSet<int>();

        private bool _wantsSession;
        private bool _hasLoadedScenarioScenes;
        private bool _isReturningToLobby;

        public ScenarioLoadInfo SharedScenarioLoadInfo { get; private set; }

        public string SessionId { get; private set; }

        public event Action<Player> ClientEnteredRoom;
        public event Action<Player> ClientLeftRoom;
        public event Action<GuideSessionUpdate> SessionUpdate;
        public event Action<string> CreatedRoom;

        public int ExploresConnected => PhotonNetwork.InRoom ? PhotonNetwork.CurrentRoom.PlayerCount - 1 : 0;

        public bool HasExploresInLobby => _exploresInLobby.Count > 0;

        public bool HasFakePlayersConnected => _fakePlayerCount > 0;

        public bool ExploresCompletedScenarioPrepareProcess => HaveAllExplores(_exploresPrepared);

        public bool ExploresLoadedScenarioScene => HaveAllExplores(_exploresLoadedScenario);

        public bool ExploresInitializedScenario => HaveAllExplores(_exploresInitialized);

        private void Start()
        {
            EchoGuide.content.AddressableContentLoaded += OnAddressableContentLoaded;
            EchoGuide.PreparingScenario += OnPreparingScenario;
            EchoGuide.LoadingScenario += OnLoadingScenario;
            EchoGuide.LoadedScenarioScenes += OnLoadedScenarioScenes;
            EchoGuide.ReturningToLobby += OnReturningToLobby;
            EchoGuide.ReturnedToLobby += OnReturnedToLobby;
            EchoGuide.scenarioPlaying.ScenarioStateChanged += OnScenarioStateChanged;
            EchoGuide.voice.StatusChanged += OnVoiceChatStatusChanged;
        }

        private void OnDestroy()
        {
            EchoGuide.PreparingScenario -= OnPreparingScenario;
            EchoGuide.LoadingScenario -= OnLoadingScenario;
            EchoGuide.LoadedScenarioScenes -= OnLoadedScenarioScenes;
            EchoGuide.ReturningToLobby -= OnReturningToLobby;
            EchoGuide.ReturnedToLobby -= OnReturnedToLobby;
        }

        /// <summary>
        /// The number of participants a scenario is played for: the connected explores, else the simulated
        /// participants, else -1.
        /// </summary>
        public int GetPlayerCountForScenario()
        {
            if (ExploresConnected > 0)
            {
                return ExploresConnected;
            }

            return HasFakePlayersConnected ? _fakePlayerCount : -1;
        }

        /// <summary>
        /// Leaves the session's room and ends the connection.
        /// </summary>
        public void EndConnection()
        {
            _wantsSession = false;
            PhotonNetwork.Disconnect();
        }

        #region Session

        private void OnAddressableContentLoaded()
        {
            _wantsSession = true;
            if (PhotonNetwork.InRoom)
            {
                return;
            }

            if (PhotonNetwork.IsConnectedAndReady)
            {
                CreateSessionRoom();
                return;
            }

            Debug.Log("[Multiplayer] Starting connection with server");
            PhotonNetwork.ConnectUsingSettings();
        }

        private void CreateSessionRoom()
        {
            UserInOrganization user = EchoGuide.authentication.currentUser;
            SessionId = ConnectionUtility.GetSessionIdForLocalIpAddress();

            var addressableContentInfo = new AddressableContentInfo { catalogStorageSasToken = user.blob_storage_sas_token };
            string identityColor = user.organization_content.identityColor ?? string.Empty;

            var properties = new Hashtable
            {
                ["SessionId"] = EncryptionUtility.EncryptString(SessionId),
                ["AppVersion"] = EncryptionUtility.EncryptString(Application.version),
                ["ScenarioIsStarted"] = false,
                ["VoiceChatReady"] = EchoGuide.voice.Status == VoiceChatStatus.CONNECTED,
                ["AddressableContentInfo"] = JsonConvert.SerializeObject(addressableContentInfo),
                ["FileContentInfo"] = new FileContentInfo(user).ToJson(true),
                ["UsesAIFeatures"] = EchoApp.CanUseAIFeatures(),
                ["OrganisationColor"] = EncryptionUtility.EncryptString(identityColor.TrimStart('#')),
                ["Language"] = EncryptionUtility.EncryptString(user.language),
                ["UsesOrganizationLobby"] = EchoGuide.UsesOrganizationLobbyScene,
                ["AIChatFeatureKey"] = EncryptionUtility.EncryptString(user.organization_content.openAiKey),
                ["AIVoiceFeatureKey"] = EncryptionUtility.EncryptString(user.organization_content.elevenLabsKey),
                ["DatabaseCredentials"] = new DatabaseConnectionParameters(user).ToJson(true),
                ["SubscriptionTier"] = (int)EchoApp.GetSubscriptionTier()
            };

            var options = new RoomOptions
            {
                MaxPlayers = _maxPlayers,
                CustomRoomProperties = properties,
                CustomRoomPropertiesForLobby = new[]
                {
                    "SessionId", "AppVersion", "ScenarioIsStarted", "VoiceChatReady", "AddressableContentInfo",
                    "FileContentInfo", "UsesAIFeatures", "OrganisationColor", "Language"
                }
            };

            Debug.Log($"[Multiplayer] Creating room for session {SessionId}");
            PhotonNetwork.CreateRoom($"{ROOM_NAME_PREFIX}_{SessionId}", options);
        }

        private void OnVoiceChatStatusChanged(VoiceChatStatus status)
        {
            if (PhotonNetwork.InRoom)
            {
                PUNSession.SetRoomProperty("VoiceChatReady", status == VoiceChatStatus.CONNECTED);
            }
        }

        private void OnScenarioStateChanged(ScenarioState state)
        {
            switch (state)
            {
                case ScenarioState.INITIALIZED_SCENARIO_VALUES:
                    InvokeUpdateIfAllExplores(_exploresInitialized, GuideSessionUpdate.ALL_PLAYERS_INITIALIZED_SCENARIO);
                    break;
                case ScenarioState.STARTED:
                    PUNSession.SetRoomProperty("ScenarioIsStarted", true);
                    PUNSession.SetRoomProperty("PlaythroughIdentifier", Guid.NewGuid().ToString());
                    break;
            }
        }

        #endregion

        #region Scenario Flow

        private void OnPreparingScenario(ScenarioData scenarioData)
        {
            SharedScenarioLoadInfo = new ScenarioLoadInfo
            {
                scenarioTitle = scenarioData.scenarioContent.meta.title,
                scenarioIntroText = scenarioData.scenarioContent.meta.introText,
                interactionType = scenarioData.scenarioContent.meta.interactionType,
                aiCharacters = scenarioData.GetAICharacterTypes(),
                model = EchoGuide.models.GetLoadedModelByIdentifier(scenarioData.modelIdentifier),
                playMode = EchoGuide.scenarioPlaying.CurrentPlayMode
            };

            _exploresPrepared.Clear();
            EchoNetwork.PrepareScenario(SharedScenarioLoadInfo);
        }

        private void OnLoadingScenario()
        {
            _exploresInLobby.Clear();
            _exploresLoadedScenario.Clear();
            _exploresInitialized.Clear();
            _hasLoadedScenarioScenes = false;
            EchoNetwork.StartScenarioSceneLoad();
        }

        private void OnLoadedScenarioScenes()
        {
            _hasLoadedScenarioScenes = true;
            InvokeScenarioSceneUpdateIfAllLoaded();
        }

        private void OnReturningToLobby()
        {
            _isReturningToLobby = true;
            _hasLoadedScenarioScenes = false;
            EchoNetwork.ReturnToLobby();
        }

        private void OnReturnedToLobby()
        {
            _isReturningToLobby = false;
            PUNSession.SetRoomProperty("ScenarioIsStarted", false);
            InvokeUpdateIfAllExplores(_exploresInLobby, GuideSessionUpdate.ALL_PLAYERS_LOADED_LOBBY_SCENE);
        }

        private void InvokeScenarioSceneUpdateIfAllLoaded()
        {
            if (_hasLoadedScenarioScenes)
            {
                InvokeUpdateIfAllExplores(_exploresLoadedScenario, GuideSessionUpdate.ALL_PLAYERS_LOADED_SCENARIO_SCENE);
            }
        }

        private void InvokeUpdateIfAllExplores(HashSet<int> explores, GuideSessionUpdate update)
        {
            if (HaveAllExplores(explores))
            {
                SessionUpdate?.Invoke(update);
            }
        }

        private bool HaveAllExplores(HashSet<int> explores)
        {
            if (!PhotonNetwork.InRoom)
            {
                return explores.Count == 0;
            }

            return PhotonNetwork.CurrentRoom.Players.Values.Where(player => !player.IsLocal).All(player => explores.Contains(player.ActorNumber));
        }

        #endregion

        #region Photon Callbacks

        public override void OnConnectedToMaster()
        {
            Debug.Log("[Multiplayer] Connected to master server");
            base.OnConnectedToMaster();

            if (_wantsSession)
            {
                CreateSessionRoom();
            }
        }

        public override void OnCreatedRoom()
        {
            Debug.Log($"[Multiplayer] Created room for session {SessionId}");
            CreatedRoom?.Invoke(SessionId);
        }

        public override void OnCreateRoomFailed(short returnCode, string message)
        {
            Debug.LogError($"[Multiplayer] Failed to create room -> {message}");
        }

        public override void OnLeftRoom()
        {
            Debug.Log("[Multiplayer] Left Room");
            _exploresInLobby.Clear();
            _exploresPrepared.Clear();
            _exploresLoadedScenario.Clear();
            _exploresInitialized.Clear();
            SessionId = null;

            SessionUpdate?.Invoke(GuideSessionUpdate.GUIDE_LEFT_ROOM);
            base.OnLeftRoom();
        }

        public override void OnPlayerEnteredRoom(Player newPlayer)
        {
            Debug.Log($"[Multiplayer] Explore {newPlayer.ActorNumber} joined the session");
            _exploresInLobby.Add(newPlayer.ActorNumber);
            ClientEnteredRoom?.Invoke(newPlayer);
        }

        public override void OnPlayerLeftRoom(Player otherPlayer)
        {
            Debug.Log($"[Multiplayer] Explore {otherPlayer.ActorNumber} left the session");
            _exploresInLobby.Remove(otherPlayer.ActorNumber);
            _exploresPrepared.Remove(otherPlayer.ActorNumber);
            _exploresLoadedScenario.Remove(otherPlayer.ActorNumber);
            _exploresInitialized.Remove(otherPlayer.ActorNumber);
            ClientLeftRoom?.Invoke(otherPlayer);
        }

        protected override void OnEvent(EventData data)
        {
            var code = (MultiplayerEvent)data.Code;
            switch (code)
            {
                case MultiplayerEvent.EXPLORE_COMPLETED_SCENARIO_PREPARATION_PROCESS:
                    _exploresPrepared.Add(data.Sender);
                    InvokeUpdateIfAllExplores(_exploresPrepared, GuideSessionUpdate.ALL_EXPLORES_PREPARED_SCENARIO);
                    break;
                case MultiplayerEvent.EXPLORE_LOADED_SCENARIO:
                    _exploresLoadedScenario.Add(data.Sender);
                    InvokeScenarioSceneUpdateIfAllLoaded();
                    break;
                case MultiplayerEvent.EXPLORE_INITIALIZED_SCENARIO_SCENE:
                    _exploresInitialized.Add(data.Sender);
                    InvokeUpdateIfAllExplores(_exploresInitialized, GuideSessionUpdate.ALL_PLAYERS_INITIALIZED_SCENARIO);
                    break;
                case MultiplayerEvent.EXPLORE_LOADDED_LOBBY:
                    _exploresInLobby.Add(data.Sender);
                    if (!_isReturningToLobby)
                    {
                        InvokeUpdateIfAllExplores(_exploresInLobby, GuideSessionUpdate.ALL_PLAYERS_LOADED_LOBBY_SCENE);
                    }

                    break;
            }
        }

        #endregion
    }
}
