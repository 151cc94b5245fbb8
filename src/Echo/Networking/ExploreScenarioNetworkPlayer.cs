using System.Collections.Generic;
using System.Linq;
using System.Text;
using Echo.Scenario;
using Echo.Scenario.Extension;
using Echo.Shared;
using ExitGames.Client.Photon;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Photon.Pun;
using UnityEngine;

namespace Echo.Networking
{
    /// <summary>
    /// The explore's side of the guide's <see cref="ScenarioNetworkPlayer"/>: it prepares and loads the scenario that the
    /// guide starts, sets up the scenario player as a participant in its scenario instance once the guide has initialized
    /// the scenario, and applies the guide's scenario events to it.
    /// </summary>
    public class ExploreScenarioNetworkPlayer : MonoBehaviour
    {
        private readonly List<EventData> _changesBeforeInitialization = new List<EventData>();

        [SerializeField] private ScenarioPlayer _scenarioPlayer;

        private RelationData[] _userRelations;
        private ScenarioLoadContext _loadContext;
        private NetworkScenarioDataProvider _provider;
        private int _scenarioInstanceIndex = ScenarioPlayer.UNSET_LINKED_SCENARIO_INSTANCE_INDEX;
        private double? _serverTimeAtScenarioStart;
        private bool _isStarted;

        private void Awake()
        {
            PhotonNetwork.NetworkingClient.EventReceived += OnNetworkEvent;
        }

        private void Start()
        {
            EchoExplore.multiplayer.ScenarioStateChangeRequested += OnScenarioStateChangeRequested;
            EchoExplore.multiplayer.LeftRoom += ResetScenario;
        }

        private void Update()
        {
            if (!_isStarted)
            {
                return;
            }

            foreach (InteractableInstance interactable in GetScenarioInteractables())
            {
                interactable.Update();
            }
        }

        private void OnScenarioStateChangeRequested(ScenarioStateChangeRequest request)
        {
            switch (request)
            {
                case ScenarioStateChangeRequest.SCENARIO_PREPARATION_STARTED:
                    EchoExplore.PrepareScenarioForTeamSession();
                    break;
                case ScenarioStateChangeRequest.SCENARIO_LOAD_STARTED:
                    EchoExplore.LoadScenarioForOrganization(EchoExplore.multiplayer.SharedScenarioLoadInfo);
                    break;
                case ScenarioStateChangeRequest.SCENARIO_PAUSED:
                    GetScenarioInteractables().ForEach(interactable => interactable.PauseParameters());
                    break;
                case ScenarioStateChangeRequest.SCENARIO_CONTINUED:
                    GetScenarioInteractables().ForEach(interactable => interactable.ContinueParameters());
                    break;
                case ScenarioStateChangeRequest.SCENARIO_STOPPED:
                    _isStarted = false;
                    GetScenarioInteractables().ForEach(interactable => interactable.StopParameters());
                    break;
                case ScenarioStateChangeRequest.SCENARIO_RELOADED:
                    GetScenarioInteractables().ForEach(interactable => interactable.ReInitializeParametersForParticipant());
                    break;
            }
        }

        private void OnNetworkEvent(EventData data)
        {
            switch ((MultiplayerEvent)data.Code)
            {
                case MultiplayerEvent.GUIDE_INITIALIZING_SCENARIO_SCENE:
                    OnGuideInitializingScenario((byte[])data.CustomData);
                    break;
                case MultiplayerEvent.GUIDE_INITIALIZED_SCENARIO_SCENE:
                    OnGuideInitializedScenario((object[])data.CustomData);
                    break;
                case MultiplayerEvent.STARTING_SCENARIO:
                    _isStarted = true;
                    _serverTimeAtScenarioStart = null;
                    break;
                case MultiplayerEvent.STARTED_SCENARIO:
                    _serverTimeAtScenarioStart = (double)data.CustomData;
                    break;
                case MultiplayerEvent.SCENARIO_CHANGED:
                    OnScenarioChanged(data);
                    break;
                case MultiplayerEvent.SCENARIO_INSTANCE_CHANGE:
                    OnGuideFocusChanged((object[])data.CustomData);
                    break;
                case MultiplayerEvent.PARAMETER_NETWORK_EXTENSION:
                    OnNetworkExtension((object[])data.CustomData);
                    break;
                case MultiplayerEvent.PARAMETER_NETWORK_EXTENSION_UPDATE:
                    SnapZoneSynchronizationProvider.ApplyNetworkExtensionUpdate((object[])data.CustomData);
                    break;
                case MultiplayerEvent.RETURN_TO_LOBBY:
                    ResetScenario();
                    break;
            }
        }

        private void OnGuideInitializingScenario(byte[] relations)
        {
            _userRelations = JsonConvert.DeserializeObject<RelationData[]>(Encoding.UTF8.GetString(relations));
            _changesBeforeInitialization.Clear();
        }

        private void OnGuideInitializedScenario(object[] initialization)
        {
            var interactableGuids = (string[])initialization[0];
            _scenarioInstanceIndex = (int)initialization[1];
            _loadContext = JsonConvert.DeserializeObject<ScenarioLoadContext>((string)initialization[3]);

            Debug.Log($"[ExploreScenarioNetworkPlayer] Guide initialized the scenario. Joining scenario instance {_scenarioInstanceIndex}.");

            var scenario = new ScenarioData
            {
                scenarioContent = new ScenarioContent { interactables = new List<InteractableData>(), relations = _userRelations }
            };

            _scenarioPlayer.CurrentPlayMode = _loadContext.playMode;
            _scenarioPlayer.Initialize(scenario, EchoExplore.interactables.GetLoadedInteractables(), _loadContext.playerCount);
            _scenarioPlayer.SetLinkedScenarioInstance(_scenarioInstanceIndex);
            InteractableUtility.InitializeScenarioInteractableList(interactableGuids,
                _scenarioPlayer.GetLoadedInteractableComponents().ToList(), _scenarioPlayer.ScenarioInteractableComponents);

            foreach (InteractableInstance interactable in GetScenarioInteractables())
            {
                interactable.UnLink();
                interactable.InitializeParametersForParticipant(PhotonNetwork.LocalPlayer.ActorNumber);
                interactable.Link(ParameterController.EXPLORE);
            }

            if (_loadContext.playMode == ScenarioPlayMode.INDIVIDUAL)
            {
                PhotonNetwork.SetInterestGroups(null, new[] { (byte)(_scenarioInstanceIndex + 1) });
            }

            _provider = TaggedGameObjects.Provider.GetComponent<NetworkScenarioDataProvider>();
            if (_provider != null)
            {
                _provider.Initialize(_scenarioPlayer, _loadContext, _userRelations);
            }

            foreach (EventData change in _changesBeforeInitialization)
            {
                OnScenarioChanged(change);
            }

            _changesBeforeInitialization.Clear();
            EchoNetwork.RaiseScenarioInitialized();
        }

        private void OnScenarioChanged(EventData data)
        {
            if (!_scenarioPlayer.Initialized)
            {
                _changesBeforeInitialization.Add(data);
                return;
            }

            var content = (object[])data.CustomData;
            var change = ChangeInfo.FromJToken(JObject.Parse(Encoding.UTF8.GetString((byte[])content[1])));
            if (change.scenarioInstanceIndex != _scenarioInstanceIndex)
            {
                return;
            }

            InteractableInstance interactable = InteractableUtility.FindInteractableInstance(GetScenarioInteractables(), change.interactableIdentifier);
            if (interactable == null)
            {
                Debug.LogWarning($"[ExploreScenarioNetworkPlayer] Received a change for interactable {change.interactableIdentifier}, which is not in the scenario.");
                return;
            }

            interactable.OnParameterUpdateReceivedForParticipant(change, new SynchronizationInfo(_serverTimeAtScenarioStart, (double)content[0]));
            if (_provider != null)
            {
                _provider.OnGuideEvaluatedScenario();
            }
        }

        private void OnGuideFocusChanged(object[] instanceChange)
        {
            int newInstanceIndex = (int)instanceChange[0];
            int previousInstanceIndex = (int)instanceChange[1];

            foreach (InteractableComponent component in _scenarioPlayer.ScenarioInteractableComponents)
            {
                if (newInstanceIndex == _scenarioInstanceIndex)
                {
                    component.OnScenarioFocusGained(_scenarioInstanceIndex);
                }
                else if (previousInstanceIndex == _scenarioInstanceIndex)
                {
                    component.OnScenarioFocusLost();
                }
            }
        }

        private void OnNetworkExtension(object[] extension)
        {
            var interactableIdentifier = (string)extension[0];
            var parameterTitle = (string)extension[1];
            var viewId = (int)extension[2];

            InteractableComponent component = InteractableUtility.FindInteractableComponent(_scenarioPlayer.GetLoadedInteractableComponents(), interactableIdentifier);
            if (component == null)
            {
                Debug.LogWarning($"[ExploreScenarioNetworkPlayer] Received a network extension for interactable {interactableIdentifier}, which is not in the scene.");
                return;
            }

            if (string.IsNullOrEmpty(parameterTitle))
            {
                component.AlignNetworkExtension(viewId, _loadContext);
            }
            else
            {
                component.AlignNetworkExtension(component.GetParameter(parameterTitle), viewId, _loadContext);
            }
        }

        private void ResetScenario()
        {
            _isStarted = false;
            _userRelations = null;
            _changesBeforeInitialization.Clear();
            _scenarioInstanceIndex = ScenarioPlayer.UNSET_LINKED_SCENARIO_INSTANCE_INDEX;
            _scenarioPlayer.ResetScenarioStateValues();
        }

        private List<InteractableInstance> GetScenarioInteractables()
        {
            return _scenarioPlayer.ScenarioInteractableComponents.Select(component => component.Instance).ToList();
        }
    }
}
