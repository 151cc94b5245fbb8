using UnityEngine;
using Photon.Pun;
using Photon.Realtime;
using Echo.AI;
using Echo.Networking;

namespace Echo
{
    /// <summary>
    /// ChatSystem for the guide - handles logic for ChatMessageBoard
    /// </summary>
    public class GuideAIChatSystem : AIChatSystem
    {
        private void Start()
        {
            EchoGuide.multiplayer.JoinedRoom += OnJoinedRoom;
        }

        /// <summary>
        /// Handle events when this local user has joined a room with multiplayer systems enabled
        /// </summary>
        private void OnJoinedRoom()
        {
            // When AI features are unavailable, no room events are subscribed and the board stays
            // uninitialized.
            if (!EchoApp.CanUseAIFeatures()) { return; }

            // initialize built-in events that the message board should receive
            EchoGuide.LoadedScenarioScenes += OnLoadedScenarioScenes;
            EchoGuide.ReturningToLobby += OnReturningToLobby;
            EchoGuide.multiplayer.ClientEnteredRoom += OnClientJoinedRoom;
            EchoGuide.multiplayer.ClientLeftRoom += OnClientLeftRoom;
            // OnLeftRoom unsubscribes itself, and the next join subscribes it again, so handlers
            // do not stack across rooms.
            EchoGuide.multiplayer.LeftRoom += OnLeftRoom;

            // initialize message board
            InitializeMessageBoard();
        }

        /// <summary>
        /// Handle events when this local user has left a room with multiplayer systems enabled
        /// </summary>
        private void OnLeftRoom()
        {
            // Matches the check in OnJoinedRoom, so unsubscribing only happens when the handlers
            // were added.
            if (!EchoApp.CanUseAIFeatures()) { return; }

            // uninitialize events
            EchoGuide.LoadedScenarioScenes -= OnLoadedScenarioScenes;
            EchoGuide.ReturningToLobby -= OnReturningToLobby;
            EchoGuide.multiplayer.ClientEnteredRoom -= OnClientJoinedRoom;
            EchoGuide.multiplayer.ClientLeftRoom -= OnClientLeftRoom;
            EchoGuide.multiplayer.LeftRoom -= OnLeftRoom;

            // clear message board
            Debug.Log("[AIChatSystem] Left room, clearing message board.");
            _messageBoard.Clear();
        }

        /// <summary>
        /// Initializes the message board for shared chat later on
        /// </summary>
        private void InitializeMessageBoard()
        {
            Color presetColor =
                EchoApp.GetSharedSystem<ColorPresetSystem>(false).GetPresetColor(ColorPresetSystem.ColorTypes.OrgIdentity);

            // Seeds the board with players already in the room; later arrivals are added by
            // OnClientJoinedRoom.
            foreach (Player player in PhotonNetwork.CurrentRoom.Players.Values)
            {
                // The local user is not added as a chat participant.
                if (player.IsLocal) { continue; }
                var chatUser = ChatUser.Player(PUNSession.GetUsername(player));
                chatUser.textColor = presetColor;
                _messageBoard.AddUser(chatUser);
            }
        }

        #region Internal

        /// <summary>
        /// Adjust chat when scenario scenes have been loaded
        /// </summary>
        private void OnLoadedScenarioScenes()
        {
            Debug.Log("[AIChatSystem] Scenario loaded, enabling chat synchronization.");
            _messageBoard.EnableSynchronization(ChatSynchronizer);
        }

        /// <summary>
        /// Adjust chat when rejoining lobby
        /// </summary>
        private void OnReturningToLobby()
        {
            Debug.Log("[AIChatSystem] Rejoining lobby, cleaning chat messages.");
            _messageBoard.Clean();
            _messageBoard.ClearUsers(ChatUserType.AI);
            _messageBoard.DisableSynchronization();
        }

        /// <summary>
        /// Handles a <see cref="Player"/> entering the room
        /// </summary>
        /// <param name="client">Player whos entered the room</param>
        private void OnClientJoinedRoom(Player client)
        {
            // A joining master client is not added to the board.
            if (client.IsMasterClient) { return; }
            var chatUser = ChatUser.Player(PUNSession.GetUsername(client));
            _messageBoard.AddUser(chatUser);
        }

        /// <summary>
        /// Handles a <see cref="Player"/> leaving the room
        /// </summary>
        /// <param name="client">Player whos left the room</param>
        private void OnClientLeftRoom(Player client)
        {
            string username = PUNSession.GetUsername(client);
            // Removal is by username, derived from the player the same way it was when the user
            // was added.
            _messageBoard.RemoveUser(username);
        }

        #endregion
    }
}
