/*
 * Keeps the local player and its networked proxy at spawn points as the session moves between
 * lobby and scenario. Start subscribes to explore-state, lobby-load, room, property and scenario
 * events, and each handler records a lobby or scenario spawn ID and moves the local controller
 * through the static move helpers, which add the VR vertical offset. In individual sessions the
 * IDs come from the spawn point with the lowest required player number; otherwise they come from
 * the "PlayerSpawnPointId" player property. Update checks each frame whether the player fell too
 * far below the current spawn and teleports them back. The proxy is created on lobby load and
 * destroyed on quitting or when the guide leaves.
 */
using System.Collections.Generic;
using Echo.Networking;
using Echo.Shared;
using Echo.Shared.Player;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace Echo
{
    /// <summary>
    /// Handles all player-spawning network functions, including responding to lobby reloading, player entering,
    /// player leaving, and pre-network instantiation.
    ///
    /// Also manages deletion of player instances specifically on quit.
    /// </summary>
    public class PlayerSpawnSystem : EchoSystem
    {
        ////////////////
        // Properties //
        ////////////////
        private GameObject _networkedPlayerInstance = null!;
        /// <summary>
        /// Set once in Start by FindLocalPlayerInstance; the per-frame fall check reads its
        /// transform, so it stays unset if no controller was found.
        /// </summary>
        private GameObject _localPlayerInstance = null!;


        ////////////////////////
        // Inspector Settings //
        ////////////////////////
        [SerializeField, Tooltip("The maximum distance below the spawn point the player can be. Will be teleported back if they exceed this distance.")]
        private float _maximumVerticalDistanceBelowSpawn = 50.0f;


        ////////////////////////
        // Private Properties //
        ////////////////////////
        private int? _scenarioSpawnPointId = null;
        /// <summary>
        /// Null means no spawn recorded yet; move calls turn that into -1, and the fall check then
        /// measures from Vector3.zero.
        /// </summary>
        private int? _lobbySpawnPointId = null;



        ////////////////////////
        // Monobehaviour Life //
        ////////////////////////
        private void Start()
        {
            // The local player is located before any handler is subscribed, so handlers and the
            // fall check can use _localPlayerInstance.
            FindLocalPlayerInstance();
            EchoExplore.ExploreStateChanged += OnExploreStateChanged;
            EchoExplore.multiplayer.LobbySceneLoadEvent += OnLobbySceneLoadedEvent;
            EchoExplore.multiplayer.LeftRoom += OnLeftRoom;
            EchoExplore.multiplayer.GuideLeftRoom += OnGuideLeftRoom;
            EchoExplore.multiplayer.LocalPlayerPropertiesUpdated += OnLocalPlayerPropertiesUpdated;
            EchoExplore.multiplayer.ScenarioStateChangeRequested += OnScenarioStateChangeRequested;
            // Application.quitting is a static Unity event; the handler destroys the networked
            // proxy.
            Application.quitting += OnQuitting;
        }

        private void Update()
        {
            // Runs every frame, but the check returns early until the lobby has loaded.
            ManageMaximumVerticalDistanceBelowSpawn();
        }


        ////////////////////////////////////////////
        // Callback for when we leave ``Explore`` //
        ////////////////////////////////////////////
        private void OnQuitting()
        {
            PhotonNetwork.Destroy(_networkedPlayerInstance);
        }

        private void FindLocalPlayerInstance()
        {
            // Includes inactive children, so a disabled controller under the tagged Player object
            // is still found.
            IPlayerController playerController = TaggedGameObjects.Player.GetComponentInChildren<IPlayerController>(true);
            if (playerController == null)
            {
                Debug.LogWarning("Could not find a player controller on the player object with the tag 'Player'.");
                return;
            }

            // IPlayerController is an interface, so it is cast to Component to reach its
            // GameObject.
            _localPlayerInstance = ((Component)playerController).gameObject;
        }

        //////////////////////////////////////
        // Explore State Change Management //
        //////////////////////////////////////
        private void OnExploreStateChanged(ExploreState newState)
        {
            // This system just helps us keep track of the player's spawn ID in individual sessions.
            if (EchoExplore.SessionType != ExploreSessionType.INDIVIDUAL)
            {
                // In other session types the IDs come from OnLocalPlayerPropertiesUpdated instead.
                return;
            }

            SetSpawnPointIdForIndividualSession(newState);
        }

        private void SetSpawnPointIdForIndividualSession(ExploreState newState)
        {
            // States other than these two leave both stored IDs unchanged.
            switch (newState)
            {
                case ExploreState.LOADED_LOBBY:
                    // Passing the field by ref lets one helper write either the lobby or the
                    // scenario ID.
                    SetSpawnPointIdForIndividualSession(ref _lobbySpawnPointId);
                    return;
                case ExploreState.LOADED_SCENARIO:
                    SetSpawnPointIdForIndividualSession(ref _scenarioSpawnPointId);
                    return;
            }
        }

        private void SetSpawnPointIdForIndividualSession(ref int? spawnPointId)
        {
            // Get the first spawn point.
            List<PlayerSpawnPoint> spawnPoints = EchoActorSpawnPoint.GetSpawnPoints<PlayerSpawnPoint>();
            if (spawnPoints.Count == 0)
            {
                // With no spawn points the field keeps whatever value it already had.
                return;
            }
            PlayerSpawnPoint firstAvailablePoint = spawnPoints[0];

            // Get the first spawn point with a lower player number.
            for (int i = 1; i < spawnPoints.Count; i++)
            {
                // Strict less-than keeps the earliest point on ties; for required numbers 2, 1, 1
                // the point at index 1 is chosen.
                if (spawnPoints[i].RequiredPlayerNumber < firstAvailablePoint.RequiredPlayerNumber)
                {
                    firstAvailablePoint = spawnPoints[i];
                }
            }

            // Set the spawn point ID.
            spawnPointId = firstAvailablePoint.Id;
        }

        ///////////////////////////////
        // Scenario State Management //
        ///////////////////////////////
        private void OnScenarioStateChangeRequested(ScenarioStateChangeRequest stateChange)
        {
            if (stateChange == ScenarioStateChangeRequest.SCENARIO_RELOADED)
            {
                IPlayerController controller = TaggedGameObjects.Player.GetComponentInChildren<IPlayerController>(true);
                // The controller is reset before it is moved, so the move is applied to the reset
                // state.
                controller.ResetFromScenarioReload();
                MovePlayerToSpawnPointIfPossible(controller, _scenarioSpawnPointId ?? -1);
            }
        }

        private void OnLocalPlayerPropertiesUpdated(Hashtable changedProperties)
        {
            if (!PhotonNetwork.InRoom)
            {
                return;
            }

            // Only changes carrying this key matter; the value is unboxed as int, so a value of
            // another type would throw InvalidCastException.
            if (!changedProperties.TryGetValue("PlayerSpawnPointId", out object actorNumberObj))
            {
                return;
            }

            // Update the player's spawn point.
            int newSpawnPointId = (int)actorNumberObj;
            // While scenario scenes are loading or loaded the ID belongs to the scenario and the
            // player moves at once; otherwise it is stored as the lobby ID.
            if (EchoExplore.HasLoadedOrIsLoadingScenarioScenes)
            {
                _scenarioSpawnPointId = newSpawnPointId;
                MoveLocalPlayerToSpawnPointIfPossible(newSpawnPointId);
            }
            else
            {
                _lobbySpawnPointId = newSpawnPointId;
                // In the lobby the move waits until the proxy exists and a real ID (not -1)
                // arrives; before that, CreateNetworkedPlayerInstance places the player using the
                // stored lobby ID.
                if (_networkedPlayerInstance != null && newSpawnPointId != -1)
                {
                    MoveLocalPlayerToSpawnPointIfPossible(newSpawnPointId);
                }
            }
        }


        ////////////////////////////////////////
        // Callbacks for what to do on joined //
        ////////////////////////////////////////
        private void OnLobbySceneLoadedEvent(LobbySceneLoadType loadType)
        {
            switch (loadType)
            {
                case LobbySceneLoadType.LOADED:
                    OnLoadedLobby();
                    break;

                case LobbySceneLoadType.RELOADED:
                    OnReloadedLobby();
                    break;
            }
        }

        private void OnLoadedLobby()
        {
            CreateNetworkedPlayerInstance();
        }

        private void OnReloadedLobby()
        {
            // A reload keeps the existing proxy and only moves the local player.
            MoveLocalPlayerToSpawnPointIfPossible(_lobbySpawnPointId ?? -1);
        }

        private void CreateNetworkedPlayerInstance()
        {
            // Uses the lobby ID if one was recorded, otherwise -1.
            EchoActorSpawnPoint.GetPositionAndRotation((_lobbySpawnPointId ?? -1), out Vector3 position, out Quaternion rotation);
            
            var controller = TaggedGameObjects.Player.GetComponentInChildren<IPlayerController>(includeInactive: true);
            if (controller is VRPlayerController)
            {
                // VR controllers are raised by REQUIRED_VERTICAL_OFFSET, the same rule
                // MovePlayerToSpawnPointIfPossible applies.
                position.y += VRPlayerController.REQUIRED_VERTICAL_OFFSET;
            }

            // The local player is placed first so the proxy is instantiated at the same pose.
            controller.SetPositionAndRotation(position, rotation);

            // Instantiates the "PlayerProxy" prefab by name over Photon, then passes its
            // PhotonView ID to EchoNetwork.RaiseInstantiation.
            _networkedPlayerInstance = PhotonNetwork.Instantiate("PlayerProxy", position, rotation);
            EchoNetwork.RaiseInstantiation(_networkedPlayerInstance.GetComponent<PhotonView>().ViewID);
        }

        /// <summary>
        /// Moves the local player to the spawn point with the lowest required player number.
        /// </summary>
        public static void MoveLocalPlayerToSpawnPointIfPossible()
        {
            List<PlayerSpawnPoint> spawnPoints = EchoActorSpawnPoint.GetSpawnPoints<PlayerSpawnPoint>();
            if (spawnPoints.Count == 0)
            {
                return;
            }

            PlayerSpawnPoint firstSpawnPoint = spawnPoints[0];
            // Same lowest-required-number selection as the individual-session helper, but the
            // chosen ID is not stored.
            for (int i = 1; i < spawnPoints.Count; i++)
            {
                if (spawnPoints[i].RequiredPlayerNumber < firstSpawnPoint.RequiredPlayerNumber)
                {
                    firstSpawnPoint = spawnPoints[i];
                }
            }

            MoveLocalPlayerToSpawnPointIfPossible(firstSpawnPoint.Id);
        }

        /// <summary>
        /// Synonymous with <see cref="MoveLocalPlayerToSpawnPointIfPossible()"/> but will move the local
        /// player to the specified spawn point.
        /// </summary>
        private static void MoveLocalPlayerToSpawnPointIfPossible(int spawnPointId)
        {
            MovePlayerToSpawnPointIfPossible(TaggedGameObjects.Player.GetComponentInChildren<IPlayerController>(true), spawnPointId);
        }

        private static void MovePlayerToSpawnPointIfPossible(IPlayerController? controller, int spawnPointId)
        {
            // The offset is added after lookup, so the logged position includes it.
            EchoActorSpawnPoint.GetPositionAndRotation(spawnPointId, out Vector3 position, out Quaternion rotation);
            
            if (controller is VRPlayerController)
            {
                position.y += VRPlayerController.REQUIRED_VERTICAL_OFFSET;
            }

            controller.SetPositionAndRotation(position, rotation);
            Debug.Log($"Moved player to spawn point {spawnPointId} at position {position} and rotation {rotation}");
        }


        /////////////////////////////////
        // Fall Distance After Reload  //
        /////////////////////////////////
        private void ManageMaximumVerticalDistanceBelowSpawn()
        {
            ExploreState currentState = EchoExplore.CurrentState;
            // Relies on the declared order of ExploreState: any state before LOADED_LOBBY skips
            // the check.
            if (currentState < ExploreState.LOADED_LOBBY)
            {
                return;
            }

            int? actorNumber = null;
            // Lobby and waiting states use the lobby ID; GENERATING_TERRAIN through
            // LOADED_SCENARIO use the scenario ID; any other state leaves the ID null.
            if (currentState == ExploreState.LOADED_LOBBY ||
                currentState == ExploreState.WAITING_FOR_SCENARIO)
            {
                actorNumber = _lobbySpawnPointId;
            }
            // Check if scenario scene has loaded.
            else if (currentState >= ExploreState.GENERATING_TERRAIN &&
                     currentState <= ExploreState.LOADED_SCENARIO)
            {
                actorNumber = _scenarioSpawnPointId;
            }

            // With no ID the reference stays at the origin, so the distance is measured from y =
            // 0.
            Vector3 spawnPointPosition = Vector3.zero;
            if (actorNumber.HasValue)
            {
                EchoActorSpawnPoint.GetPositionAndRotation(actorNumber.Value, out spawnPointPosition, out Quaternion _);
            }
            Vector3 currentPosition = _localPlayerInstance.transform.position;

            // Only falling below counts: with spawn y 10 and maximum 50, a player at y -45 is 55
            // below and is teleported, while one at y -35 is 45 below and stays.
            if (spawnPointPosition.y > currentPosition.y &&
                spawnPointPosition.y - currentPosition.y > _maximumVerticalDistanceBelowSpawn)
            {
                var controller = _localPlayerInstance.GetComponent<IPlayerController>();
                // Falls back to -1 when no ID applies, matching the other callers.
                MovePlayerToSpawnPointIfPossible(controller, actorNumber ?? -1);
            }
        }



        /////////////////////////////////////
        // Destruction and Room Management //
        /////////////////////////////////////
        private void OnLeftRoom()
        {
            // Only the lobby ID is cleared on leaving a room; the scenario ID is kept.
            _lobbySpawnPointId = null;
        }

        /// <summary>
        /// Callback for when guide has left the room.
        /// </summary>
        private void OnGuideLeftRoom()
        {
            PhotonNetwork.Destroy(_networkedPlayerInstance);
            // Clearing the field stops the lobby branch of OnLocalPlayerPropertiesUpdated from
            // moving the player until a new proxy is created.
            _networkedPlayerInstance = null;
        }
    }
}
