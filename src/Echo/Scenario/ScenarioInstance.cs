/*
 * Runs one scenario copy for a ScenarioPlayer, identified by an index. It collects the
 * interactable instances found in the scene, gives them default and scenario values, drives their
 * per-frame update and evaluates relation conditions when parameters change. The expected order is
 * LoadInteractableInstances, then the value loaders; LoadScenarioInteractableValues builds the
 * scenario subset that Start, StartAsync, Update and the evaluator work on. Changes from the
 * instances go out through Changed, tagged with the index. User values are evaluated at once and
 * other changes wait for the next Update; Evaluated reports each finished evaluation.
 */
using System;
using System.Collections.Generic;
using Echo.Shared;
using UnityEngine;
using UnityEngine.Events;

namespace Echo.Scenario
{
    [Serializable]
    public class ScenarioInstance
    {
        public event Action<Newtonsoft.Json.Linq.JObject> Changed;
        public event Action<SimulationType> Evaluated;
        
        /// <summary>
        /// Every instance created from the scene's interactable components; pausing, continuing,
        /// stopping, linking and incoming change requests use this list.
        /// </summary>
        private readonly List<InteractableInstance> _allInteractableInstances;
        /// <summary>
        /// The subset used by the current scenario, filled by LoadScenarioInteractableValues; the
        /// evaluator is built with this same list object.
        /// </summary>
        private readonly List<InteractableInstance> _scenarioInteractableInstances;
        
        /// <summary>
        /// Parameters changed since the last evaluation; as a HashSet it keeps equal entries only
        /// once.
        /// </summary>
        private readonly HashSet<ParameterInfo> _parametersToEvaluate;
        private readonly ScenarioOperatorRelationEvaluator _evaluator;

        private readonly ScenarioPlayer _player;
        private readonly int _index;
        /// <summary>
        /// Copied in at construction; it governs evaluation permissions, cancellation hooks and the
        /// operator controller.
        /// </summary>
        private ScenarioLoadContext _loadContext;
        

        public ScenarioInstance(ScenarioPlayer player, ScenarioLoadContext context, int index)
        {
            _allInteractableInstances = new List<InteractableInstance>();
            _scenarioInteractableInstances = new List<InteractableInstance>();
            _parametersToEvaluate = new HashSet<ParameterInfo>();
            _loadContext = context;

            _evaluator = new ScenarioOperatorRelationEvaluator(_loadContext, _scenarioInteractableInstances);
            _player = player;
            _index = index;
        }

        public void LoadInteractableInstances()
        {
            InteractableComponent[] loadedInteractableComponents = _player.GetLoadedInteractableComponents();
            if(loadedInteractableComponents.Length == 0)
                return;
            
            foreach (var component in loadedInteractableComponents)
            {
                // Skips components from which no instance can be made.
                if(InteractableInstance.FromComponent(component) is not { } instance)
                    continue;

                instance.ParameterChanged += OnInteractableChanged;
                
                // Field-change cancellations are routed to the evaluator only when there are no
                // participants or the scenario runs in explore mode.
                if (_loadContext.IsLoadedWithoutParticipants || _loadContext.IsLoadedByExplore)
                {
                    instance.ParameterCanceledFieldChange += infoJObject =>
                    {
                        ChangeCancelationInfo changeCancelationInfo = ChangeCancelationInfo.FromJObject(infoJObject);
                        RequestChangeCancelation(changeCancelationInfo);
                    };
                }
                
                _allInteractableInstances.Add(instance);
            }
        }

        public void LoadDefaultInteractableValues(InteractableData[] interactableData)
        {
            foreach (var data in interactableData)
            {
                // Unmatched data is logged and skipped, so one missing component does not stop the
                // others from initializing.
                if (!InteractableUtility.GetInteractableInstanceUsingData(data, _allInteractableInstances,
                    out InteractableInstance instance))
                {
                    Debug.LogWarning($"Could not find interactable {data.interactableContent.title} with id {data.interactableIdentifier}. Make sure the interactable and scenario data match and the interactable component is active in the scene.");
                    continue;
                }
                
                instance.InitializeParametersForOperator(data, _loadContext);
            }
        }

        /// <summary>
        /// Unlike the first load, skips unmatched data without a warning.
        /// </summary>
        public void ReloadDefaultInteractableValues(InteractableData[] interactableData)
        {
            foreach (var data in interactableData)
            {
                if (InteractableUtility.GetInteractableInstanceUsingData(data, _allInteractableInstances,
                    out InteractableInstance instance))
                {
                    instance.ReInitializeParametersForOperator(data);
                }
            }
        }
        
        /// <summary>
        /// Builds the scenario subset from the scenario data first, because the action lookups
        /// below search only that subset.
        /// </summary>
        public void LoadScenarioInteractableValues(ScenarioData scenarioData, ScenarioActionData[] scenarioActionData)
        {
            InteractableUtility.InitializeScenarioInteractableList(scenarioData, _allInteractableInstances, _scenarioInteractableInstances);

            foreach (var data in scenarioActionData)
            {
                if (!InteractableUtility.GetInteractableInstanceUsingData(data, _scenarioInteractableInstances,
                        out InteractableInstance instance))
                    continue;

                instance.InitializeScenarioParameterForOperator(data);
            }
        }
        
        /// <summary>
        /// Reuses the existing subset without rebuilding it, so LoadScenarioInteractableValues must
        /// have run first.
        /// </summary>
        public void ReloadScenarioInteractableValues(ScenarioActionData[] scenarioActionData)
        {
            foreach (var data in scenarioActionData)
            {
                if (!InteractableUtility.GetInteractableInstanceUsingData(data, _scenarioInteractableInstances,
                        out InteractableInstance instance))
                    continue;

                instance.InitializeScenarioParameterForOperator(data);
            }
        }

        public void Start(ScenarioActionData[] scenarioActionData)
        {
            foreach (var data in scenarioActionData)
            {
                if (!InteractableUtility.GetInteractableInstanceUsingData(data, _scenarioInteractableInstances,
                        out InteractableInstance instance))
                    continue;
                
                instance.OnScenarioStartForOperator(data);
            }
        }

        // Starts the interactable actions while limiting the time spent per frame.
        public async Awaitable StartAsync(ScenarioActionData[] scenarioActionData)
        {
            TimeSlicer.Start();
            
            for (int i = 0; i < scenarioActionData.Length; i++)
            {
                ScenarioActionData data = scenarioActionData[i];
                
                if (!InteractableUtility.GetInteractableInstanceUsingData(data, _scenarioInteractableInstances,
                        out InteractableInstance instance))
                    continue;
                
                instance.OnScenarioStartForOperator(data);

                // Awaited only after an action actually starts; skipped entries do not yield.
                await TimeSlicer.LimitFrameTime(5.0f);
            }
            
            TimeSlicer.Stop();
        }

        /// <summary>
        /// Instances are updated before the queue is evaluated, so any changes queued during these
        /// updates are included in the same SCENARIO_SIMULATED evaluation.
        /// </summary>
        public void Update()
        {
            foreach (var instance in _scenarioInteractableInstances)
            {
                instance.Update();
            }
            
            EvaluateConditionsForParameters(SimulationType.SCENARIO_SIMULATED);
        }

        /// <summary>
        /// Pause, Continue and Stop act on every scene instance, not only on the scenario subset.
        /// </summary>
        public void Pause()
        {
            foreach (var instance in _allInteractableInstances)
            {
                instance.PauseParameters();
            }
        }

        public void Continue()
        {
            foreach (var instance in _allInteractableInstances)
            {
                instance.ContinueParameters();
            }
        }

        public void Stop()
        {
            foreach (var instance in _allInteractableInstances)
            {
                instance.StopParameters();
            }
        }

        /// <summary>
        /// Looks the target up among all scene instances; a request with no matching instance is
        /// ignored.
        /// </summary>
        public void RequestChange(ChangeInfo changeInfo)
        {
            if(!InteractableUtility.GetInteractableInstanceUsingData(changeInfo, _allInteractableInstances, out var instance))
                return;
            
            instance.OnParameterUpdateReceivedForOperator(changeInfo);
        }

        /// <summary>
        /// Cancellations are always evaluated against the USER_SIMULATED relations.
        /// </summary>
        public void RequestChangeCancelation(ChangeCancelationInfo cancelationInfo)
        {
            var relations = _player.GetRelations(SimulationType.USER_SIMULATED);
            _evaluator.EvaluateChangeCancelation(cancelationInfo, relations);
        }

        /// <summary>
        /// Links every instance with the controller that the load context picks for its play mode.
        /// </summary>
        public void LinkComponents()
        {
            var controller = _loadContext.OperatorController;
            foreach (var interactableInstance in _allInteractableInstances)
            {
                interactableInstance.Link(controller);
            }
        }

        public void UnLinkComponents()
        {
            foreach (var interactableInstance in _allInteractableInstances)
            {
                interactableInstance.UnLink();
            }
        }

        /// <summary>
        /// Empties the lists and the queue; because the evaluator shares the scenario list object,
        /// it also sees the subset emptied.
        /// </summary>
        public void Clear()
        {
            _allInteractableInstances.Clear();
            _scenarioInteractableInstances.Clear();
            _parametersToEvaluate.Clear();
        }
        
        /// <summary>
        /// Changed is raised before evaluation, so listeners get every change even when the
        /// evaluation below is skipped.
        /// </summary>
        private void OnInteractableChanged(Newtonsoft.Json.Linq.JObject change)
        {
            RaiseChangedEvent(change);
            AddChangeForEvaluation(change);
        }

        private void RaiseChangedEvent(Newtonsoft.Json.Linq.JObject change)
        {
            // Writes the index into the caller's JObject itself, so the same object passed on to
            // evaluation carries it too.
            change["scenarioInstanceIndex"] = _index;
            Changed?.Invoke(change);
        }

        private void AddChangeForEvaluation(Newtonsoft.Json.Linq.JObject change)
        {
            // Changes are ignored while the player reloads or is in any state other than STARTING
            // or STARTED.
            if (_player.IsReloading) return;
            
            if (_player.CurrentState != ScenarioState.STARTING && _player.CurrentState != ScenarioState.STARTED)
                return;

            var parameterChange = ChangeInfo.FromJToken(change);
            if (!_loadContext.AllowsForEvaluationOf(parameterChange.changeType))
                return;
            
            // User values are evaluated right away against USER_SIMULATED relations; every other
            // allowed change waits in the queue for the next Update.
            if (parameterChange.changeType == ChangeType.USER_VALUE)
            {
                EvaluateConditionsForUserChange(parameterChange);
                return;
            }
            
            _parametersToEvaluate.Add(new ParameterInfo(parameterChange));
        }

        private void EvaluateConditionsForUserChange(ChangeInfo change)
        {
            var relations = _player.GetRelations(SimulationType.USER_SIMULATED);
            _evaluator.EvaluateConditionsForChange(change, relations);
            OnEvaluationFinished(SimulationType.USER_SIMULATED);
        }

        private void EvaluateConditionsForParameters(SimulationType type)
        {
            // Returns early on an empty queue, so Evaluated is not raised for frames without
            // queued changes.
            if (_parametersToEvaluate.Count == 0)
                return;
            
            var relations = _player.GetRelations(type);
            _evaluator.EvaluateConditionsForParameters(_parametersToEvaluate, relations);
            OnEvaluationFinished(type);
        }

        private void OnEvaluationFinished(SimulationType type)
        {
            // A user-triggered evaluation keeps the queue, so parameters queued earlier are still
            // evaluated on the next Update.
            if (type != SimulationType.USER_SIMULATED)
                _parametersToEvaluate.Clear();

            // Each scenario instance is told that evaluation ended before Evaluated is raised.
            foreach (var instance in _scenarioInteractableInstances)
            {
                instance.OnEvaluationFinished();
            }

            Evaluated?.Invoke(type);
        }
    }
}
