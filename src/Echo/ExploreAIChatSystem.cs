using UnityEngine;
using Newtonsoft.Json.Linq;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using Echo.AI;
using Echo.Shared.Api;
using Echo.Networking;
using Echo.Scenario;
using OpenUtility.Data;

namespace Echo
{
    /// <summary>
    /// EchoAI chat system in explore
    /// </summary>
    public class ExploreAIChatSystem : AIChatSystem
    {
        [SerializeField]
        private AIChatViewer _desktopChatViewer;
        [SerializeField]
        private AIChatViewer _conversationalChatViewer;
        [SerializeField]
        private AIChatViewer _vrChatViewer;

        private AIChatViewer _chatViewer;

        /// <inheritdoc />
        public override AIChatViewer ChatViewer
        {
            get
            {
                switch (EchoExplore.SessionType)
                {
                    case ExploreSessionType.NONE:
                        return _chatViewer;
                    // in individual we use the type of the selected scenario
                    case ExploreSessionType.INDIVIDUAL:
                        ScenarioData selectedScenario = EchoExplore.scenario.SelectedScenario;
                        if (!selectedScenario.IsConversational())
                        {
                            return _chatViewer;
                        }
                        return _conversationalChatViewer;
                    // in team session we use the type of the scenario that was set by the master
                    case ExploreSessionType.TEAM:
                        ScenarioLoadInfo scenarioInfo = EchoExplore.multiplayer.SharedScenarioLoadInfo;
                        if (!scenarioInfo.IsConversational())
                        {
                            return _chatViewer;
                        }
                        return _conversationalChatViewer;
                    default:
                        return _chatViewer;
                }
            }
        }

        public override bool CanDoConversation => true;

        private void Start()
        {
            EchoExplore.ExploreStateChanged += OnExploreStateChanged;
            EchoExplore.scenario.ScenarioRequestFinished += OnScenarioRequestFinished;
            EchoExplore.multiplayer.JoinedRoom += OnJoinedRoom;
            EchoExplore.multiplayer.RoomPropertiesUpdated += OnRoomPropertiesUpdated;

            switch (EchoExplore.CurrentExploreMode)
            {
                case ExploreMode.Desktop:
                    _chatViewer = _desktopChatViewer;
                    break;
                case ExploreMode.VR:
                    _chatViewer = _vrChatViewer;
                    break;
            }
        }

        /// <summary>
        /// Handle events when this local user has joined a room with multiplayer systems enabled
        /// </summary>
        private void OnJoinedRoom()
        {
            if (!EchoApp.CanUseAIFeatures()) { return; }

            // initialize built-in events that the message board should receive
            EchoExplore.multiplayer.LobbySceneLoadEvent += OnLobbySceneLoadEvent;
            EchoExplore.multiplayer.ExploreJoinedRoom += OnExploreJoinedRoom;
            EchoExplore.multiplayer.ExploreLeftRoom += OnExploreLeftRoom;
            EchoExplore.multiplayer.LeftRoom += OnLeftRoom;

            // initialize message board
            InitializeMessageBoardForTeamSession();
        }

        /// <summary>
        /// Handle events when this local user has left a room with multiplayer systems enabled
        /// </summary>
        private void OnLeftRoom()
        {
            if (!EchoApp.CanUseAIFeatures()) { return; }

            // uninitialize events
            EchoExplore.multiplayer.LobbySceneLoadEvent -= OnLobbySceneLoadEvent;
            EchoExplore.multiplayer.ExploreJoinedRoom -= OnExploreJoinedRoom;
            EchoExplore.multiplayer.ExploreLeftRoom -= OnExploreLeftRoom;
            EchoExplore.multiplayer.LeftRoom -= OnLeftRoom;

            // clear message board
            Debug.Log("[AIChatSystem] Left room, clearing message board.");
            _messageBoard.Clear();
        }

        /// <summary>
        /// Handles changes of the shared playthrough identifier in the room properties
        /// </summary>
        private void OnRoomPropertiesUpdated(Hashtable propertiesThatChanged)
        {
            if (propertiesThatChanged.TryGetValue("PlaythroughIdentifier", out object playThroughId))
            {
                ManagePlayThroughIdPropertyChangeInTeamSession((string)playThroughId);
            }
        }

        /// <summary>
        /// Initializes the message board for shared chat later on
        /// </summary>
        private void InitializeMessageBoardForTeamSession()
        {
            Color presetColor =
            EchoApp.GetSharedSystem<ColorPresetSystem>(false).GetPresetColor(ColorPresetSystem.ColorTypes.OrgIdentity);

            foreach (Player player in PhotonNetwork.CurrentRoom.Players.Values)
            {
                if (player.IsMasterClient) { continue; }
                var chatUser = ChatUser.Player(PUNSession.GetUsername(player));
                chatUser.textColor = presetColor;
                if (player.IsLocal)
                {
                    _user = chatUser;
                }
                _messageBoard.AddUser(chatUser);
            }
        }

        /// <summary>
        /// Handles state changes in explore, to initialize things or process data
        /// when it matters (like a state when all data is ready)
        /// </summary>
        private void OnExploreStateChanged(ExploreState newState)
        {
            if (!EchoApp.CanUseAIFeatures()) { return; }
            // explore state change done adjustments
            switch (EchoExplore.SessionType)
            {
                case ExploreSessionType.INDIVIDUAL:
                    OnExploreStateChangedInIndividualSession(newState);
                    break;
                case ExploreSessionType.TEAM:
                    OnExploreStateChangedInTeamSession(newState);
                    break;
            }
        }

        private void OnExploreStateChangedInIndividualSession(ExploreState newState)
        {
            switch (newState)
            {
                case ExploreState.LOADED_SCENARIO:
                    OnExploreLoadedScenarioInIndividualSession();
                    break;
                case ExploreState.PLAYING_SCENARIO:
                    OnExploreStartedScenarioInIndividualSession();
                    break;
                case ExploreState.UNLOADING_SCENARIO:
                    OnExploreStartedUnloadingScenarioInIndividualSession();
                    break;
            }
        }

        private void OnExploreLoadedScenarioInIndividualSession()
        {
            Debug.Log("[AIChatSystem] Scenario loaded in individual session, setting up chat.");
            var chatUser = ChatUser.Player(EchoExplore.authentication.currentUser.name);
            Color presetColor =
                EchoExplore.colorPresets.GetPresetColor(ColorPresetSystem.ColorTypes.OrgIdentity);
            chatUser.textColor = presetColor;
            _user = chatUser;
            ChatViewer.SetInputUser(_user);
            _messageBoard.AddUser(chatUser);
        }

        private void OnExploreStartedScenarioInIndividualSession()
        {
            ScenarioData scenarioData = EchoExplore.scenario.SelectedScenario;
            if (!scenarioData.UsesAICharacters()) { return; }

            // prepare to export the chat dialogues into json files at the end of a playthrough
            Debug.Log("[AIChatSystem] Scenario started in individual session with ai characters, enabling chat export.");
            UserInOrganization user = EchoExplore.authentication.currentUser;
            _messageBoard.EnableExport(user, ChatExporter);
        }

        private void OnExploreStartedUnloadingScenarioInIndividualSession()
        {
            Debug.Log("[AIChatSystem] Unloading scenario in individual session, cleaning message board.");
            _messageBoard.Clean();
            _messageBoard.ClearUsers(ChatUserType.AI);
            string thisUserName = EchoExplore.authentication.currentUser.name;
            _messageBoard.RemoveUser(thisUserName);
        }

        /// <summary>
        /// Handles actions when a scenario request has been made, finished and succeeded
        /// </summary>
        /// <param name="apiFunction">Name of the api function that this request was made for</param>
        /// <param name="parameters">Parameters of the request made</param>
        /// <param name="result">Result of the request</param>
        private void OnScenarioRequestFinished(string apiFunction, JObject parameters,
                RequestResult result)
        {
            // 1. is this the right api function to process?
            if (apiFunction != "UploadPlayThroughData")
            {
                return;
            }

            // 2. did it succeed?
            if (!result.success)
            {
                return;
            }

            // 3. does the selected scenario use ai characters?
            ScenarioData scenarioData = EchoExplore.scenario.SelectedScenario;
            if (!scenarioData.UsesAICharacters()) { return; }

            // 3.a do we have things to export? 
            // (either from the backup file or it was made before a reconnection (no new messages exchange))
            if (!_messageBoard.HasMessages && !ChatExporter.HasBackupData){ return; }

            Debug.Log("[AIChatSystem] Play through data uploaded for scenario with ai characters in individual session, " +
                "exporting chat messages.");
            string playThroughId = parameters["playthrough_identifier"].ToString();

            // 3.b export
            string exportString = _messageBoard.ExportChatMessages(playThroughId);
            if (exportString == null) { return; }

            // if the memory is disabled, we don't need the ai to do summary. it's not used till the future conversation
            // that will never happen
            bool memoryEnabled = scenarioData.scenarioContent.aiCharacters[0].characterContent.memory.enabled;

            // update the play through with this export
            UserInOrganization recorder = EchoExplore.authentication.currentUser;
            EchoExplore.scenario.UploadDialogue(recorder, playThroughId, exportString,
                ("generate_summary", memoryEnabled));
        }

        private void OnExploreStateChangedInTeamSession(ExploreState newState)
        {
            if (newState == ExploreState.LOADED_SCENARIO)
            {
                OnExploreLoadedScenarioInTeamSession();
            }
        }

        private void OnExploreLoadedScenarioInTeamSession()
        {
            Debug.Log("[AIChatSystem] Scenario loaded in team session, setting up chat.");
            ChatViewer.SetInputUser(_user);
            _messageBoard.EnableSynchronization(ChatSynchronizer);
        }

        private void ManagePlayThroughIdPropertyChangeInTeamSession(string newPlayThroughIdentifier)
        {
            if (!EchoExplore.authentication.HasAuthenticatedUser) { return; }
            if (!EchoExplore.multiplayer.SharedScenarioLoadInfo.UsesAICharacters()) { return; }

            UserInOrganization user = EchoExplore.authentication.currentUser;
            if (newPlayThroughIdentifier == string.Empty)
            {
                // playthrough identifier has been cleared
                if (!_messageBoard.HasMessages && !ChatExporter.HasBackupData) { return; }

                string playthroughId = EchoExplore.multiplayer.SharedPlayThroughIdentifier;
                Debug.Log("[AIChatSystem] Play through data with id " + playthroughId +
                    " uploaded for scenario with ai characters in team session, exporting chat messages.");

                string exportString = _messageBoard.ExportChatMessages(playthroughId);
                if (exportString == null) { return; }

                EchoExplore.scenario.UploadDialogue(user, playthroughId, exportString);
            }
            else
            {
                // playthrough identifier has been set
                Debug.Log("[AIChatSystem] Scenario started in team session with ai characters, enabling chat export.");
                _messageBoard.EnableExport(user, ChatExporter);
            }
        }

        /// <summary>
        /// Clears message board and removes ai users on rejoin
        /// </summary>
        private void OnLobbySceneLoadEvent(LobbySceneLoadType loadType)
        {
            // 1. rejoining lobby
            if (loadType != LobbySceneLoadType.RELOADING) { return; }

            Debug.Log("[AIChatSystem] Rejoining lobby, cleaning message board.");
            _messageBoard.Clean();
            _messageBoard.ClearUsers(ChatUserType.AI);
            _messageBoard.DisableSynchronization();
            _messageBoard.DisableExport();

            // dont reset user in team sessions, cause the user would already be the player's user
        }

        /// <summary>
        /// Handles a <see cref="Player"/> entering an explore session
        /// </summary>
        /// <param name="explore">Player whos entered explore</param>
        private void OnExploreJoinedRoom(Player explore)
        {
            // we only care about other explores
            var chatUser = ChatUser.Player(PUNSession.GetUsername(explore));
            _messageBoard.AddUser(chatUser);
        }

        /// <summary>
        /// Handles a <see cref="Player"/> leaving an explore session
        /// </summary>
        /// <param name="explore">Player whos left explore</param>
        private void OnExploreLeftRoom(Player explore)
        {
            // we only care about other explores
            string username = PUNSession.GetUsername(explore);
            _messageBoard.RemoveUser(username);
        }
    }
}
