using System;
using System.Linq;
using Echo.Scenario;
using Echo.Shared;
using Newtonsoft.Json.Linq;
using Photon.Pun;
using UnityEngine;

namespace Echo.Networking
{
    /// <summary>
    /// The scenario data of a team session for the explore's scene components: the explore's part in the guide's scenario
    /// instance. The trainee's changes go to the guide as requests; in a session that the guide does not evaluate for
    /// the participants (one participant per scenario instance), the trainee's relations are evaluated here.
    /// </summary>
    public class NetworkScenarioDataProvider : MonoBehaviour, IScenarioDataProvider
    {
        private ScenarioPlayer _scenarioPlayer;
        private ScenarioLoadContext _loadContext;
        private ScenarioParticipantRelationEvaluator _evaluator;
        private RelationData[] _userRelations;

        public event Action<SimulationType> ScenarioEvaluated;
        public event Action ScenarioReset;

        private void OnDestroy()
        {
            if (EchoExplore.multiplayer != null)
            {
                EchoExplore.multiplayer.ScenarioStateChangeRequested -= OnScenarioStateChangeRequested;
            }
        }

        /// <summary>
        /// Follows the scenario player once it takes part in the guide's scenario instance, and provides its data.
        /// </summary>
        /// <param name="userRelations">The scenario's relations that the participants' input triggers, as the guide sent them.</param>
        public void Initialize(ScenarioPlayer scenarioPlayer, ScenarioLoadContext loadContext, RelationData[] userRelations)
        {
            _scenarioPlayer = scenarioPlayer;
            _loadContext = loadContext;
            _userRelations = userRelations;

            var interactables = GetInteractables();
            _evaluator = new ScenarioParticipantRelationEvaluator(interactables.ToList(), PhotonNetwork.LocalPlayer.ActorNumber);
            _scenarioPlayer.LoadedInstances[_scenarioPlayer.CurrentlyLinkedScenarioInstanceIndex].Changed += OnTraineeChanged;
            foreach (InteractableInstance interactable in interactables)
            {
                interactable.ParameterCanceledFieldChange += OnTraineeCanceledChange;
            }

            EchoExplore.multiplayer.ScenarioStateChangeRequested += OnScenarioStateChangeRequested;
            SharedCallbacks.AddCallbackProvider(this);
        }

        /// <summary>
        /// Called when a change of the guide's evaluation has been applied to the scenario.
        /// </summary>
        public void OnGuideEvaluatedScenario()
        {
            ScenarioEvaluated?.Invoke(SimulationType.SCENARIO_SIMULATED);
        }

        public ScenarioPlayerData GetPlayerData()
        {
            int actorNumber = PhotonNetwork.LocalPlayer.ActorNumber;
            if (_loadContext.playMode == ScenarioPlayMode.INDIVIDUAL)
            {
                // The explore plays its own scenario instance with the guide.
                return new ScenarioPlayerData(actorNumber, 2, 2);
            }

            int[] actorNumbers = PhotonNetwork.CurrentRoom.Players.Keys.OrderBy(number => number).ToArray();
            return new ScenarioPlayerData(actorNumber, Array.IndexOf(actorNumbers, actorNumber) + 1, actorNumbers.Length);
        }

        public void RequestReload(ScenarioReloadType reloadType)
        {
            EchoNetwork.RequestScenarioReload(reloadType);
        }

        public bool CanInteractWithScenario()
        {
            return EchoExplore.CurrentState == ExploreState.PLAYING_SCENARIO;
        }

        public bool CompareToScenarioValue(string interactableIdentifier, string parameterTitle, ComparisonOperator comparison, JValue value)
        {
            ParameterInstance parameter = GetParameter(interactableIdentifier, parameterTitle);
            return parameter != null && parameter.GetCurrentJValue().CompareValues(value, comparison);
        }

        public ParameterInstance GetParameter(string interactableIdentifier, string parameterTitle)
        {
            InteractableInstance interactable = InteractableUtility.FindInteractableInstance(GetInteractables(), interactableIdentifier);
            return interactable?.GetParameter(parameterTitle);
        }

        public InteractableInstance[] GetInteractables()
        {
            if (_scenarioPlayer == null)
            {
                return Array.Empty<InteractableInstance>();
            }

            return _scenarioPlayer.ScenarioInteractableComponents.Select(component => component.Instance).ToArray();
        }

        private void OnTraineeChanged(JObject change)
        {
            ChangeInfo changeInfo = ChangeInfo.FromJToken(change);
            switch (changeInfo.changeType)
            {
                case ChangeType.USER_VALUE:
                    EchoNetwork.RequestParameterUpdate(change);
                    EvaluateTraineeChange(changeInfo);
                    break;
                case ChangeType.CONDITION_ACTION:
                case ChangeType.USER_ACTION:
                case ChangeType.FALLBACK_ACTION:
                    EchoNetwork.RequestParameterUpdate(change);
                    break;
            }
        }

        private void OnTraineeCanceledChange(JObject change)
        {
            change["scenarioInstanceIndex"] = _scenarioPlayer.CurrentlyLinkedScenarioInstanceIndex;
            EchoNetwork.RequestParameterUpdateCancel(change);

            if (_loadContext.IsLoadedAsNonLocalSinglePlayerSession)
            {
                _evaluator.EvaluateChangeCancelation(ChangeCancelationInfo.FromJObject(change), _userRelations);
            }
        }

        private void EvaluateTraineeChange(ChangeInfo change)
        {
            if (!_loadContext.IsLoadedAsNonLocalSinglePlayerSession)
            {
                return;
            }

            _evaluator.EvaluateConditionsForParameters(new[] { new ParameterInfo(change) }, _userRelations);
            ScenarioEvaluated?.Invoke(SimulationType.USER_SIMULATED);
        }

        private void OnScenarioStateChangeRequested(ScenarioStateChangeRequest request)
        {
            if (request == ScenarioStateChangeRequest.SCENARIO_RELOADED)
            {
                ScenarioReset?.Invoke();
            }
        }
    }
}
