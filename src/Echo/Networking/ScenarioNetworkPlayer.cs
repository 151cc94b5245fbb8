/*
 * Runs the guide's side of a networked scenario, connecting the local ScenarioPlayer to Photon
 * events, player properties and interest groups. Once every player has loaded the scenario scene,
 * a synchronizer room object is created. When each client has sent CLIENT_SYNCHRONIZATION_READY,
 * the scenario is initialized, linked to an instance, loaded and set up for progress tracking.
 * After that, ScenarioPlayer state changes and non-local instance changes go out through
 * EchoNetwork, and the clients' requests to change parameters, cancel changes or reload are fed
 * back into the ScenarioPlayer. The ready list, the actor-to-instance map and the extended
 * components are state shared across these callbacks, and leaving the room or returning to the
 * lobby clears them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Echo.AI;
using Echo.Scenario;
using Echo.Scenario.Extension;
using Echo.Scenario.Progress;
using Echo.Shared;
using Echo.Shared.Api;
using OpenUtility.Data;
using ExitGames.Client.Photon;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using OpenUtility.Data;
using Hashtable = ExitGames.Client.Photon.Hashtable;
using Random = UnityEngine.Random;

namespace Echo.Networking
{
    public class ScenarioNetworkPlayer : MonoBehaviour
    {
        /// <summary>
        /// Actor numbers that reported CLIENT_SYNCHRONIZATION_READY. The list accepts duplicates,
        /// so every received event adds one entry, whoever the sender is.
        /// </summary>
        private readonly List<int> _playersSynchronizationReady = new List<int>();

        /// <summary>
        /// Maps an explore's actor number to its scenario instance index in individual play mode.
        /// InitializeIndividualScenarioInstanceIndices rebuilds it, and both the interest groups
        /// and the individual initialization event read it.
        /// </summary>
        private readonly Dictionary<int, int> _individualScenarioInstanceIndices =
            new Dictionary<int, int>();

        /// <summary>
        /// Components whose network extension was activated for the current load.
        /// OnLinkedInstanceChanged moves their PhotonView group to follow the linked instance.
        /// </summary>
        private readonly List<InteractableComponent> _extendedInteractableComponents =
            new List<InteractableComponent>();

        [SerializeField] private ScenarioPlayer _scenarioPlayer;
        [SerializeField] private ProgressTracker _progressTracker;
        /// <summary>
        /// Room object created when all players have loaded the scenario scene. Returning to the
        /// lobby destroys it over the network.
        /// </summary>
        private GameObject _scenarioSynchronizer;
        /// <summary>
        /// Set only by CreatePointerGameObject on this client. Null means no pointer exists here,
        /// and the pointer methods then do nothing.
        /// </summary>
        private ScenarioPointer _scenarioPointer;

        private void Awake()
        {
            // Every Photon event arrives here. OnNetworkEvent picks out the codes it handles by
            // casting them to MultiplayerEvent.
            PhotonNetwork.NetworkingClient.EventReceived += OnNetworkEvent;
        }

        private void Start()
        {
            _scenarioPlayer.ScenarioStateChanged += OnScenarioStateChanged;
            _scenarioPlayer.LinkedInstanceChanged += OnLinkedInstanceChanged;
            EchoGuide.LoadingScenario += OnLoadingScenario;
            EchoGuide.ReturningToLobby += OnReturningToLobby;
            EchoGuide.multiplayer.SessionUpdate += OnSessionUpdate;
            EchoGuide.multiplayer.CreatedRoom += OnCreatedRoom;
            EchoGuide.spectating.FocusedClientChanged += OnFocusedClientChanged;
        }

        /// <summary>
        /// Converts an actor number into that explore's instance index through the map. It only
        /// works in individual mode and for actors in the map; any other call logs a warning and
        /// leaves the linked instance unchanged.
        /// </summary>
        public void SetLinkedScenarioInstance(int newActorNumber)
        {
            if (_scenarioPlayer.CurrentPlayMode != ScenarioPlayMode.INDIVIDUAL)
            {
                Debug.LogWarning(
                    "Trying to set the rendered scenario instance for an individual explore in group play mode.");
                return;
            }

            if (!_individualScenarioInstanceIndices.TryGetValue(newActorNumber, out var newInstanceIndex))
            {
                Debug.LogWarning(
                    $"Trying to set the rendered scenario instance for an explore that is not in the session. Actor number: {newActorNumber}");
                return;
            }

            _scenarioPlayer.SetLinkedScenarioInstance(newInstanceIndex);
        }

        /// <summary>
        /// Toggles the pointer for everyone by flipping the enable flag against the pointer's
        /// current local visibility and publishing the result as a guide property.
        /// </summary>
        public void RaisePointerClickedEvent(ScenarioPointerEventData data)
        {
            if (_scenarioPointer == null)
            {
                Debug.LogWarning("Can't click the scenario pointer. It is not active.");
                return;
            }

            // When clicking the pointer it's enabled if it was disabled and disabled if it was enabled.
            data.enable = !_scenarioPointer.IsActive;
            // ScenarioPointer.OnPlayerPropertiesUpdate on each client reads this property and
            // shows or hides its pointer from it. A client that joins later reads it in
            // InitializeStateForExplore.
            var dataJson = data.ToJson();
            PUNSession.SetGuideProperty("ScenarioPointerPosition", dataJson);
        }

        /// <summary>
        /// Synchronization is driven in two stages: scene loaded leads to the synchronizer being
        /// created, and scenario initialized leads to an optional auto start.
        /// </summary>
        private void OnSessionUpdate(GuideSessionUpdate update)
        {
            switch (update)
            {
                case GuideSessionUpdate.ALL_PLAYERS_LOADED_SCENARIO_SCENE:
                    Debug.Log("[Guide] All players loaded scenario scene. Starting synchronization.");
                    CreateSynchronizerGameObject();
                    break;
                case GuideSessionUpdate.ALL_PLAYERS_INITIALIZED_SCENARIO:
                    OnAllPlayersInitializedScenario();
                    break;
                case GuideSessionUpdate.GUIDE_LEFT_ROOM:
                    // Drops the pointer reference and the per-session lists. The actor-to-instance
                    // map stays as it is until it is rebuilt on the next initialization.
                    _scenarioPointer = null;
                    _extendedInteractableComponents.Clear();
                    _playersSynchronizationReady.Clear();
                    break;
            }
        }

        /// <summary>
        /// An actor number of -1 means no client is focused, so the first occupied spectator view
        /// chooses the instance instead. Nothing happens before the scenario is initialized or
        /// outside individual mode.
        /// </summary>
        private void OnFocusedClientChanged(int actorNumber)
        {
            if (_scenarioPlayer.Initialized && _scenarioPlayer.CurrentPlayMode == ScenarioPlayMode.INDIVIDUAL)
            {
                SetLinkedScenarioInstance(actorNumber == -1 ? EchoGuide.spectating.GetActorOfFirstOccupiedView() : actorNumber);
            }
        }

        /// <summary>
        /// The pointer is spawned only on the client whose CreatedRoom event fires.
        /// </summary>
        private void OnCreatedRoom(string sessionId)
        {
            // This only makes sense with an active guide, also it causes an error on the explore.
            CreatePointerGameObject();
        }

        private void OnLoadingScenario()
        {
            DisableScenarioPointerIfActive();
        }

        private void OnReturningToLobby()
        {
            DisableScenarioPointerIfActive();
        }

        /// <summary>
        /// Only publishes a disabled state when a pointer exists and is currently visible, so
        /// repeated calls do not send repeated property updates.
        /// </summary>
        private void DisableScenarioPointerIfActive()
        {
            if (_scenarioPointer == null || !_scenarioPointer.IsActive)
            {
                return;
            }
            // If a client does not receive the packet that disables the pointer (because it is loading a scenario, e.g.),
            // it will start with the pointer active. So we need to disable it if it is active.
            var dataJson = ScenarioPointerEventData.Disabled.ToJson();
            PUNSession.SetGuideProperty("ScenarioPointerPosition", dataJson);
        }

        /// <summary>
        /// The order matters. The index map has to be built (inside
        /// SetLinkedScenarioInstanceForCurrentPlayMode) before SetInterestGroupsForCurrentPlayMode
        /// reads its values, and LoadScenario runs only after the linked instance and groups are
        /// set.
        /// </summary>
        private void OnAllClientsReadyForSynchronization()
        {
            Debug.Log("[Guide] All clients ready for synchronization, initializing scenario.");

            var exploreCount = EchoGuide.multiplayer.GetPlayerCountForScenario();

            // -1 from GetPlayerCountForScenario means no explores are connected, so initialization
            // is skipped completely.
            if (exploreCount == -1)
            {
                Debug.Log(
                    "[ScenarioNetworkPlayer] Loaded scenario as guide without any explores connected. Wont't initialize scenario.");
                return;
            }

            var selectedScenario = EchoGuide.scenario.SelectedScenario;
            var interactables = EchoGuide.interactables.GetLoadedInteractables();
            var scenarioInteractables =
                InteractableUtility.GetInteractableDataForScenario(selectedScenario, interactables);

            _scenarioPlayer.Initialize(selectedScenario, scenarioInteractables, exploreCount);
            // Subscribing before LoadScenario means any change the instances raise while loading
            // is already forwarded to the explores.
            foreach (var scenarioInstance in _scenarioPlayer.LoadedInstances)
            {
                scenarioInstance.Changed += OnScenarioInstanceChanged;
            }

            SetLinkedScenarioInstanceForCurrentPlayMode();
            SetInterestGroupsForCurrentPlayMode();
            _scenarioPlayer.LoadScenario();
            SetupProgressTrackerForScenario();
        }

        /// <summary>
        /// Sends the changes that the scenario instances process to the explores; the local ones (interpolations) each
        /// client makes itself.
        /// </summary>
        private void OnScenarioInstanceChanged(JObject change)
        {
            // The change type is read from the JSON "changeType" field. Changes it marks as local
            // are computed by each client and are not sent.
            if (change["changeType"].EnumValue<ChangeType>().IsLocalChange())
            {
                return;
            }

            // The change goes out as compact JSON without whitespace, encoded as UTF-8 bytes.
            EchoNetwork.RaiseScenarioChanged(Encoding.UTF8.GetBytes(change.ToString(Formatting.None)));
        }

        private void OnAllPlayersInitializedScenario()
        {
            Debug.Log("[ScenarioNetworkPlayer] All players initialized scenario.");
            AutoStartSelectedScenarioIfPossible();
        }

        /// <summary>
        /// Only components that report RequiresExtension are extended, and all of them share the
        /// load context of the current load.
        /// </summary>
        private void ExtendInteractableComponentsIfRequired()
        {
            Debug.Log("[ScenarioNetworkPlayer] Checking for interactable component extension.");
            var loadContext = _scenarioPlayer.CurrentLoadContext;

            foreach (var interactable in _scenarioPlayer.GetLoadedInteractableComponents())
            {
                if (!interactable.RequiresExtension())
                {
                    continue;
                }

                ExtendInteractableComponent(interactable, loadContext);
            }
        }

        /// <summary>
        /// Activates the component-wide extension if it uses one, then separately activates each
        /// parameter component set to NETWORK synchronization. The component is then recorded so
        /// its PhotonView group can be updated later.
        /// </summary>
        private void ExtendInteractableComponent(InteractableComponent interactable, ScenarioLoadContext loadContext)
        {
            Debug.Log($"Extending interactable component {interactable.name}.");

            if (interactable.UsesNetworkExtension)
            {
                interactable.ActivateNetworkExtension(loadContext);
            }

            foreach (var component in interactable.ParameterComponents)
            {
                // For now usesExtension only controls visibility in the inspector.
                if (component.Synchronization == ParameterComponentSynchronization.NETWORK)
                {
                    interactable.ActivateNetworkExtension(component, loadContext);
                }
            }

            _extendedInteractableComponents.Add(interactable);
        }

        private void AutoStartSelectedScenarioIfPossible()
        {
            Debug.Log("[ScenarioNetworkPlayer] Checking for auto start.");
            // Auto start is a flag in the selected scenario's meta content. When it is off, the
            // guide has to start the scenario itself.
            if (!EchoGuide.scenario.SelectedScenario.scenarioContent.meta.usesAutoStart)
            {
                return;
            }

            Debug.Log("[ScenarioNetworkPlayer] Scenario uses auto start, starting scenario.");
            _scenarioPlayer.StartScenario();
        }

        /// <summary>
        /// Photon interest groups are the instance index plus one, because group 0 is Photon's
        /// default group that everyone receives.
        /// </summary>
        private void SetInterestGroupsForCurrentPlayMode()
        {
            if (_scenarioPlayer.CurrentPlayMode == ScenarioPlayMode.INDIVIDUAL)
            {
                if (EchoGuide.multiplayer.ExploresConnected == 0)
                {
                    return;
                }

                // Example: a map of {2:0, 3:1} gives receive groups [1, 2], so the guide hears
                // every explore's instance. When no explores are connected, the groups are left
                // unchanged.
                var receiveGroups =
                    _individualScenarioInstanceIndices.Values.Select(index => (byte)(index + 1)).ToArray();
                PhotonNetwork.SetInterestGroups(null, receiveGroups);
            }
            else
            {
                // An empty disable array removes all interest groups, leaving this client on the
                // default group only, which fits a single shared instance.
                PhotonNetwork.SetInterestGroups(Array.Empty<byte>(), null);
            }
        }

        /// <summary>
        /// With no explores, or in group mode, instance 0 is linked. In individual mode the index
        /// map is rebuilt first and then the focused explore, or the first occupied view, chooses
        /// the instance. DEBUG mode matches no case and links nothing here.
        /// </summary>
        private void SetLinkedScenarioInstanceForCurrentPlayMode()
        {
            if (EchoGuide.multiplayer.ExploresConnected == 0)
            {
                Debug.Log(
                    "[ScenarioNetworkPlayer] No explores connected, setting linked scenario instance to 0.");
                _scenarioPlayer.SetLinkedScenarioInstance(0);
                return;
            }

            switch (_scenarioPlayer.CurrentPlayMode)
            {
                case ScenarioPlayMode.GROUP:
                    // Group play mode is only linked to the group instance, so it is always 0.
                    _scenarioPlayer.SetLinkedScenarioInstance(0);
                    break;
                case ScenarioPlayMode.INDIVIDUAL:
                    InitializeIndividualScenarioInstanceIndices();
                    // Spectating.FocusedClientNr is the actor number of the explore that the guide is currently spectating.
                    // It is -1 if the guide is not spectating anyone (initial state).
                    var focusedClientNr = EchoGuide.spectating.FocusedClientNr;

                    if (focusedClientNr == -1)
                    {
                        var actorOfFirstOccupiedView = EchoGuide.spectating.GetActorOfFirstOccupiedView();
                        SetLinkedScenarioInstance(actorOfFirstOccupiedView);
                        break;
                    }

                    SetLinkedScenarioInstance(focusedClientNr);
                    break;
            }
        }

        /// <summary>
        /// Gives every non-master player a consecutive index in the order the room's player
        /// dictionary is enumerated.
        /// </summary>
        private void InitializeIndividualScenarioInstanceIndices()
        {
            _individualScenarioInstanceIndices.Clear();
            var instanceIndex = 0;

            // Example: actors 1 (master), 2 and 4 give {2:0, 4:1}. Actor 1 is skipped and gets no
            // instance.
            foreach (var player in PhotonNetwork.CurrentRoom.Players.Values)
            {
                if (player.IsMasterClient)
                {
                    continue;
                }

                _individualScenarioInstanceIndices.Add(player.ActorNumber, instanceIndex);
                instanceIndex++;
            }
        }

        /// <summary>
        /// Called when the ScenarioPlayer changes the linked scenario instance.
        /// </summary>
        /// <param name="newInstanceIndex">
        /// Depending on the current PlayMode, this is either the group instance (0) or the instance
        /// of the explore that the guide is currently spectating.
        /// Always use the <see cref="_individualScenarioInstanceIndices"/> dictionary to get the correct
        /// instance index for a specific explore.
        /// </param>
        /// <param name="previousInstanceIndex">
        /// Depending on the current PlayMode, this is either the group instance (0) or the instance
        /// of the explore that the guide was previously spectating.
        /// </param>
        private void OnLinkedInstanceChanged(int newInstanceIndex, int previousInstanceIndex)
        {
            // Linked-instance changes are ignored while the scenario state is below STARTING in
            // the enum order.
            if (_scenarioPlayer.CurrentState < ScenarioState.STARTING)
            {
                return;
            }

            Debug.Log(
                $"[ScenarioNetworkPlayer] Linked instance changed. New: {newInstanceIndex}, Previous: {previousInstanceIndex}. Raising network event.");

            foreach (var interactableComponent in _extendedInteractableComponents)
            {
                if (interactableComponent.TryGetComponent<PhotonView>(out var view))
                {
                    // Uses the same plus-one mapping as the interest groups, so that the views'
                    // synchronization reaches the clients subscribed to the newly linked instance.
                    view.Group = (byte)(newInstanceIndex + 1);
                }
            }

            EchoNetwork.RaiseScenarioInstanceChange(newInstanceIndex, previousInstanceIndex);
        }

        /// <summary>
        /// CustomData is cast directly to the type each sender uses for that code. A payload of a
        /// different type throws InvalidCastException.
        /// </summary>
        private void OnNetworkEvent(EventData data)
        {
            var eventCode = (MultiplayerEvent)data.Code;

            switch (eventCode)
            {
                case MultiplayerEvent.REQUEST_PARAMETER_UPDATE:
                    // Parameter change and cancellation requests arrive as JSON strings and are
                    // deserialized before being handed to the ScenarioPlayer.
                    OnParameterUpdateRequest((string)data.CustomData);
                    break;
                case MultiplayerEvent.REQUEST_PARAMETER_UPDATE_CANCEL:
                    OnParameterUpdateCancelRequest((string)data.CustomData);
                    break;
                case MultiplayerEvent.REQUEST_SCENARIO_RELOAD:
                    OnScenarioReloadRequest((ScenarioReloadType)data.CustomData);
                    break;
                case MultiplayerEvent.CLIENT_SYNCHRONIZATION_READY:
                    OnClientSynchronizationReady(data.Sender);
                    break;
                case MultiplayerEvent.RETURN_TO_LOBBY:
                    OnReturnToLobby();
                    break;
                case MultiplayerEvent.PARAMETER_NETWORK_EXTENSION_UPDATE:
                    SnapZoneSynchronizationProvider.ApplyNetworkExtensionUpdate((object[])data.CustomData);
                    break;
            }
        }

        private void OnParameterUpdateRequest(string customData)
        {
            var changeInfo = JsonConvert.DeserializeObject<ChangeInfo>(customData);
            _scenarioPlayer.RequestScenarioChanges(changeInfo);
        }

        private void OnParameterUpdateCancelRequest(string customData)
        {
            var cancelationInfo = JsonConvert.DeserializeObject<ChangeCancelationInfo>(customData);
            _scenarioPlayer.RequestChangeCancelation(cancelationInfo);
        }

        private void OnScenarioReloadRequest(ScenarioReloadType reloadType)
        {
            _scenarioPlayer.ReloadScenario(reloadType);
        }

        /// <summary>
        /// Initialization starts when the number of ready reports equals the room's PlayerCount.
        /// For example, with 3 players in the room it starts on the third report; a count that
        /// passes the target without equalling it never triggers it.
        /// </summary>
        private void OnClientSynchronizationReady(int actorNumber)
        {
            _playersSynchronizationReady.Add(actorNumber);

            if (_playersSynchronizationReady.Count == PhotonNetwork.CurrentRoom.PlayerCount)
            {
                OnAllClientsReadyForSynchronization();
            }
        }

        /// <summary>
        /// Destroys the synchronizer only if it exists, then resets the ready list, the extended
        /// components and the progress tracker, so the next scenario starts empty.
        /// </summary>
        private void OnReturnToLobby()
        {
            if (_scenarioSynchronizer != null)
            {
                PhotonNetwork.Destroy(_scenarioSynchronizer);
            }

            _scenarioSynchronizer = null;
            _extendedInteractableComponents.Clear();
            _playersSynchronizationReady.Clear();
            _progressTracker.Clear();
        }

        /// <summary>
        /// Passes the ScenarioPlayer's state transitions on to the network. The two initialization
        /// states also run local setup before or after raising events.
        /// </summary>
        private void OnScenarioStateChanged(ScenarioState newState)
        {
            switch (newState)
            {
                case ScenarioState.INITIALIZING_DEFAULT_VALUES:
                    OnInitializingScenario();
                    break;
                case ScenarioState.INITIALIZED_SCENARIO_VALUES:
                    OnScenarioValuesInitialized();
                    break;
                case ScenarioState.STARTING:
                    EchoNetwork.RaiseStartingScenario();
                    break;
                case ScenarioState.STARTED:
                    EchoNetwork.RaiseStartedScenario();
                    break;
                case ScenarioState.PAUSED:
                    EchoNetwork.PauseScenario();
                    break;
                case ScenarioState.CONTINUED:
                    EchoNetwork.ContinueScenario();
                    break;
                case ScenarioState.STOPPED:
                    // Progress is exported before the stop is raised on the network.
                    ExportTrackedProgress();
                    EchoNetwork.StopScenario();
                    break;
                case ScenarioState.RELOADED:
                    // A reload clears the recorded progress and records every tracked player again
                    // before clients are told about the reload.
                    ReSetupProgressTrackerForScenario();
                    EchoNetwork.RaiseReloadedScenario();
                    break;
            }
        }

        private void OnInitializingScenario()
        {
            EchoNetwork.RaiseScenarioInitializing(
                _scenarioPlayer.GetRelations(SimulationType.USER_SIMULATED));
        }

        /// <summary>
        /// Raises the initialization event, then extends components, then sends the linked
        /// instance. That last call relies on the extended components list to set their PhotonView
        /// groups.
        /// </summary>
        private void OnScenarioValuesInitialized()
        {
            RaiseInitializationEventForCurrentPlayMode();
            ExtendInteractableComponentsIfRequired();
            // Send the currently linked instance as change if individual play mode is used.
            SendCurrentlyLinkedInstanceAsChangeIfRequired();
        }

        /// <summary>
        /// DEBUG mode uses the group initialization event. Any other unlisted mode throws.
        /// </summary>
        private void RaiseInitializationEventForCurrentPlayMode()
        {
            var interactableComponents = _scenarioPlayer.GetScenarioInteractableComponents();
            var interactableComponentsLength = _scenarioPlayer.GetLoadedInteractableComponentCount();
            var loadContext = _scenarioPlayer.CurrentLoadContext;

            switch (_scenarioPlayer.CurrentPlayMode)
            {
                case ScenarioPlayMode.GROUP:
                    EchoNetwork.RaiseInitializationEventForGroupPlayMode(
                        interactableComponents, interactableComponentsLength, loadContext);
                    break;
                case ScenarioPlayMode.INDIVIDUAL:
                    EchoNetwork.RaiseInitializationEventForIndividualPlayMode(
                        interactableComponents, interactableComponentsLength,
                        _individualScenarioInstanceIndices, loadContext);
                    break;
                case ScenarioPlayMode.DEBUG:
                    EchoNetwork.RaiseInitializationEventForGroupPlayMode(
                        interactableComponents, interactableComponentsLength, loadContext);
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        private void SendCurrentlyLinkedInstanceAsChangeIfRequired()
        {
            if (_scenarioPlayer.CurrentPlayMode != ScenarioPlayMode.INDIVIDUAL)
            {
                return;
            }

            var currentLinkedInstance = _scenarioPlayer.CurrentlyLinkedScenarioInstanceIndex;
            // Passing -1 as the previous index marks that there was no earlier linked instance.
            var previousInstanceIndex = -1;
            OnLinkedInstanceChanged(currentLinkedInstance, previousInstanceIndex);
        }

        private void CreatePointerGameObject()
        {
            // Instantiated as a Photon room object, so it belongs to the room rather than to this
            // player, and then moved into the guide's scene.
            var gameObject = PhotonNetwork.InstantiateRoomObject("ScenarioPointer",
                Vector3.zero, Quaternion.identity, 0);
            EchoGuide.MoveGameObjectToScene(gameObject);
            _scenarioPointer = gameObject.GetComponent<ScenarioPointer>();
        }

        private void CreateSynchronizerGameObject()
        {
            _scenarioSynchronizer = PhotonNetwork.InstantiateRoomObject("ScenarioSynchronizer",
                Vector3.zero, Quaternion.identity, 0);
            EchoGuide.MoveGameObjectToScene(_scenarioSynchronizer);
        }

        /// <summary>
        /// Throws away the records and starts new ones for the current players, unless tracking is
        /// NONE.
        /// </summary>
        private void ReSetupProgressTrackerForScenario()
        {
            if (_progressTracker.Tracking == ProgressTrackingType.NONE)
            {
                return;
            }

            _progressTracker.Clear();
            SetupProgressTrackerForScenario();
        }

        /// <summary>
        /// Records one NetworkedPlayer for each player in the room who is neither the master client
        /// nor a guest. When tracking is NONE, nothing is recorded.
        /// </summary>
        private void SetupProgressTrackerForScenario()
        {
            if (_progressTracker.Tracking == ProgressTrackingType.NONE)
            {
                return;
            }

            Debug.Log("[ScenarioNetworkPlayer] Setting up progress tracker for scenario...");

            foreach (var player in PhotonNetwork.CurrentRoom.Players.Values)
            {
                if (player.IsMasterClient || PUNSession.IsGuest(player))
                {
                    continue;
                }

                var playerAdapter = new NetworkedPlayer(player);
                _progressTracker.Record(playerAdapter);
            }
        }

        /// <summary>
        /// Uploads one play-through per non-master, non-guest player. It stops without uploading if
        /// tracking is off, if nothing was recorded, or if the minimum recording time was not
        /// reached.
        /// </summary>
        private void ExportTrackedProgress()
        {
            if (_progressTracker.Tracking == ProgressTrackingType.NONE)
            {
                return;
            }

            Debug.Log("[ScenarioNetworkPlayer] Exporting tracked progress...");

            if (!_progressTracker.HasRecorders)
            {
                Debug.Log(
                    "[IndividualSessionRecorder] Progress tracker does not have recorders. Aborting.");
                return;
            }

            if (!_progressTracker.HasReachedMinimumRecordingTime)
            {
                Debug.Log("[ScenarioNetworkPlayer] Minimum recording time not reached. Aborting.");
                return;
            }

            var user = EchoGuide.authentication.currentUser;

            foreach (var player in PhotonNetwork.CurrentRoom.Players.Values)
            {
                if (player.IsMasterClient || PUNSession.IsGuest(player))
                {
                    continue;
                }

                var playerAdapter = new NetworkedPlayer(player);
                var playThroughContent = _progressTracker.GetPlayThroughContent(playerAdapter);

                var playThroughData = new PlayThroughData();
                // Every upload in this loop reads the same room-level PlaythroughIdentifier
                // property.
                playThroughData.playThroughIdentifier =
                    PUNSession.GetRoomProperty<string>("PlaythroughIdentifier");
                // Local time in 24-hour year-month-day hours:minutes:seconds form.
                playThroughData.playThroughDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                playThroughData.playerIdentifier = playerAdapter.Id;
                playThroughData.playThroughContent = playThroughContent;

                EchoGuide.scenario.UploadPlayThrough(user, playThroughData, OnPlayThroughUploaded);
            }
        }

        /// <summary>
        /// A successful upload clears the room's PlaythroughIdentifier to an empty string. A
        /// failure only logs the error.
        /// </summary>
        private void OnPlayThroughUploaded(RequestResult result)
        {
            if (result.success)
            {
                Debug.Log(
                    "[ScenarioNetworkPlayer] Successfully uploaded play through. Resetting playthrough id property.");
                PUNSession.SetRoomProperty("PlaythroughIdentifier", string.Empty);
            }
            else
            {
                Debug.LogError($"[ScenarioNetworkPlayer] Failed to upload play through. Error: {result.error}");
            }
        }

        /// <summary>
        /// Adapts a Photon Player to IPlayer for the progress tracker.
        /// </summary>
        private class NetworkedPlayer : IPlayer
        {
            private readonly Player _player;

            public string Id
            {
                get
                {
                    // The id comes from the player's "UserId" custom property. Without that
                    // property the id is an empty string.
                    if (_player.CustomProperties.TryGetValue("UserId", out var userId))
                    {
                        return userId.ToString();
                    }
                    else
                    {
                        return string.Empty;
                    }
                }
            }

            public string Name => _player.NickName;

            public NetworkedPlayer(Player player)
            {
                _player = player;
            }
        }
    }
}
