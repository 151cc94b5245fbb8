/*
 * Drives one scenario through its lifecycle as a Unity component. Initialize stores the scenario
 * and interactable data, splits relations by simulation type, gathers interactable components and
 * builds ScenarioInstance objects for the play mode. The caller then links one instance with
 * SetLinkedScenarioInstance, loads values with LoadScenario, and moves playback through
 * StartScenario, PauseScenario, ContinueScenario, StopScenario or ReloadScenario, each of which
 * fans the call out to every loaded instance. State changes go through SetCurrentState, and Update
 * advances the timer and ticks the instances depending on that state. ResetScenarioStateValues
 * drops the loaded data so Initialize can run again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace Echo.Scenario
{
    public class ScenarioPlayer : MonoBehaviour
    {

        /// <summary>
        /// Set by Initialize and kept through ResetScenarioStateValues; serialized so it shows in
        /// the inspector.
        /// </summary>
        [SerializeField] private ScenarioData _loadedScenario;
        /// <summary>
        /// Set by Initialize, which throws on null, and set back to null by
        /// ResetScenarioStateValues.
        /// </summary>
        [SerializeField] private InteractableData[] _loadedInteractableData;

        /// <summary>
        /// Null until Initialize builds it, and null again after a reset. INDIVIDUAL mode holds one
        /// entry per player; the other listed modes hold a single entry.
        /// </summary>
        private ScenarioInstance[] _loadedScenarioInstances;
        /// <summary>
        /// Built once in LoadScenarioInteractableValues and handed to every instance by reload and
        /// start, so those calls need LoadScenario to have run first.
        /// </summary>
        private ScenarioActionData[] _loadedScenarioActionData;
        /// <summary>
        /// All components found by InteractableUtility.LoadInteractableComponents; the scenario
        /// list below is picked out of this one.
        /// </summary>
        private readonly List<InteractableComponent> _loadedInteractableComponents = new();
        /// <summary>
        /// Refilled from the scenario data and the loaded components on every LoadScenario.
        /// </summary>
        [SerializeField] private List<InteractableComponent> _scenarioInteractableComponents = new();

        /// <summary>
        /// The index of the scenario instance that is currently connected with our components;
        /// </summary>
        private int _linkedScenarioInstanceIndex = UNSET_LINKED_SCENARIO_INSTANCE_INDEX;
        /// <summary>
        /// Holds exactly two keys after LoadRelations. Dictionary.Add throws on a duplicate key, so
        /// it must be cleared, as the reset does, before Initialize runs again.
        /// </summary>
        private readonly Dictionary<SimulationType, RelationData[]> _loadedRelations = new();

        /// <summary>
        /// Sentinel meaning no instance is linked; it is also the old index passed on the first
        /// link.
        /// </summary>
        public const int UNSET_LINKED_SCENARIO_INSTANCE_INDEX = -1;

        public ScenarioState CurrentState { get; private set; }
        /// <summary>
        /// Read only when Initialize builds the load context, so it must be set beforehand; later
        /// changes do not rebuild the instances.
        /// </summary>
        public ScenarioPlayMode CurrentPlayMode  { get; set; }
        public ScenarioLoadContext CurrentLoadContext  { get; private set; }
        public ScenarioData LoadedScenario => _loadedScenario;

        /// <summary>
        /// The index of the scenario instance that is currently connected with our components;
        /// </summary>
        public int CurrentlyLinkedScenarioInstanceIndex => _linkedScenarioInstanceIndex;

        /// <summary>
        /// May be 0, which Initialize treats as a debug run with no players.
        /// </summary>
        public int CurrentPlayerCount { get; private set; }

        /// <summary>
        /// Raised by SetCurrentState unless its flag is false; the STARTED set by ContinueScenario
        /// and the NONE set by the reset are silent.
        /// </summary>
        public event Action<ScenarioState> ScenarioStateChanged;

        /// <summary>
        /// Only the linked instance is subscribed, so evaluations of other instances are not
        /// forwarded.
        /// </summary>
        public event Action<SimulationType> ScenarioEvaluated;

        /// <summary>
        /// Invoked with the new index first and the old index second; the old index is -1 on the
        /// first link.
        /// </summary>
        public event LinkedInstanceChangeCallback LinkedInstanceChanged;

        /// <summary>
        /// Seconds since the scenario has started.
        /// </summary>
        public float TimeSinceScenarioStarted { get; private set; }

        public ScenarioInstance[] LoadedInstances => _loadedScenarioInstances;
        public List<InteractableComponent> ScenarioInteractableComponents => _scenarioInteractableComponents;

        /// <summary>
        /// Set last in Initialize, so any early return or throw leaves it false; cleared by the
        /// reset.
        /// </summary>
        public bool Initialized { get; private set; }

        /// <summary>
        /// Still true while the RELOADED state event fires, so its handlers can tell that a reload
        /// is in progress.
        /// </summary>
        public bool IsReloading { get; private set; }

        #region MonoBehaviour

        /// <summary>
        /// While enabled, every state change that raises the event is written to the log.
        /// </summary>
        private void OnEnable()
        {
            ScenarioStateChanged += LogState;
        }

        private void OnDisable()
        {
            ScenarioStateChanged -= LogState;
        }

        private void Update()
        {
            // The timer is advanced before the instances are ticked within the same frame.
            IncrementTimeSinceScenarioStarted();
            UpdateScenarioInstances();
        }

        private void IncrementTimeSinceScenarioStarted()
        {
            // The clock also runs during STARTING, so frames spent awaiting StartScenarioAsync
            // count. It freezes in PAUSED, STOPPED and every other state.
            if (CurrentState != ScenarioState.STARTING && CurrentState != ScenarioState.STARTED)
            {
                return;
            }

            TimeSinceScenarioStarted += Time.deltaTime;
        }

        private void UpdateScenarioInstances()
        {
            // Instances are ticked only while STARTED; they are not ticked during STARTING or
            // PAUSED.
            if (CurrentState != ScenarioState.STARTED)
            {
                return;
            }

            foreach (ScenarioInstance scenarioInstance in _loadedScenarioInstances)
            {
                scenarioInstance.Update();
            }
        }

        #endregion MonoBehaviour

        #region Setup

        /// <summary>
        /// Each check returns early with nothing stored. The exception is a null interactableData,
        /// which throws after _loadedScenario has already been replaced. A second call is rejected
        /// until ResetScenarioStateValues clears the flag.
        /// </summary>
        public void Initialize(ScenarioData scenarioData, InteractableData[] interactableData, int playerCount = 1)
        {
            if (Initialized)
            {
                Debug.LogError("Trying to initialize the scenario player while it is already initialized.");
                return;
            }

            if (playerCount < 0)
            {
                Debug.LogError($"Initializing scenario with invalid player count {playerCount}.");
                return;
            }

            if (scenarioData.scenarioContent.interactables == null)
            {
                Debug.LogError($"Initializing scenario with null interactable data.");
                return;
            }

            if (scenarioData.scenarioContent.relations == null)
            {
                Debug.LogError($"Initializing scenario with null condition data.");
                return;
            }

            _loadedScenario = scenarioData;
            _loadedInteractableData = interactableData ?? throw new ArgumentNullException(nameof(interactableData));

            // Needs both fields assigned above, because it reads the scenario relations and the
            // interactable data.
            LoadRelations();

            // Zero players is accepted; in INDIVIDUAL mode one instance is still built for it.
            if (playerCount == 0)
            {
                Debug.Log($"Initializing scenario with no players. Assuming guide is running in debug mode.");
            }
            CurrentPlayerCount = playerCount;


            // Cleared first so the load below does not append to components left over from
            // earlier.
            ClearComponents();
            InteractableUtility.LoadInteractableComponents(_loadedInteractableComponents);

            // The context captures the player count and the play mode as they are now, and each
            // instance receives it.
            CurrentLoadContext = new ScenarioLoadContext(CurrentPlayerCount, CurrentPlayMode);
            // This also resets the linked index to -1, so SetLinkedScenarioInstance must be called
            // before LoadScenario.
            LoadScenarioInstancesForPlayMode(CurrentLoadContext);
            Initialized = true;
        }


        /// <summary>
        /// Only one instance is linked and forwarding evaluations at a time. Moving from 0 to 1
        /// unsubscribes and unlinks instance 0, subscribes and links instance 1, then raises
        /// LinkedInstanceChanged(1, 0). Relinking the same index returns without raising the event.
        /// </summary>
        public void SetLinkedScenarioInstance(int newInstanceIndex)
        {
            if (!Initialized)
            {
                Debug.LogError("Trying to set the linked scenario instance while the scenario player has not been initialized.");
                return;
            }

            if (newInstanceIndex < 0 || newInstanceIndex >= _loadedScenarioInstances.Length)
            {
                Debug.LogError($"Trying to set the rendered scenario instance with out of range instance index {newInstanceIndex}.");
                return;
            }

            int oldIndex = _linkedScenarioInstanceIndex;
            if (oldIndex == newInstanceIndex)
            {
                return;
            }

            if (oldIndex != UNSET_LINKED_SCENARIO_INSTANCE_INDEX)
            {
                _loadedScenarioInstances[oldIndex].Evaluated -= OnLinkedScenarioEvaluated;
                _loadedScenarioInstances[oldIndex].UnLinkComponents();
            }

            Debug.Log($"[Scenario] Linking scenario instance {newInstanceIndex}.");
            _loadedScenarioInstances[newInstanceIndex].Evaluated += OnLinkedScenarioEvaluated;
            _loadedScenarioInstances[newInstanceIndex].LinkComponents();
            // The index is stored only after linking, so it never names an instance that has not
            // been linked.
            _linkedScenarioInstanceIndex = newInstanceIndex;

            LinkedInstanceChanged?.Invoke(newInstanceIndex, oldIndex);
        }


        /// <summary>
        /// Needs a linked instance but does not check the current state. Defaults load before
        /// scenario values, and the states run through INITIALIZING_DEFAULT_VALUES,
        /// INITIALIZED_DEFAULT_VALUES, INITIALIZING_SCENARIO_VALUES and
        /// INITIALIZED_SCENARIO_VALUES. The last of these is one that StartScenario accepts.
        /// </summary>
        public void LoadScenario()
        {
            if (!Initialized)
            {
                Debug.LogError("Trying to load interactable values while the scenario player has not been initialized.");
                return;
            }

            if (_linkedScenarioInstanceIndex == UNSET_LINKED_SCENARIO_INSTANCE_INDEX)
            {
                Debug.LogError($"Loading interactable values without a linked scenario instance. No graphical changes can be made.");
                return;
            }

            LoadDefaultInteractableValues(_loadedInteractableData);
            LoadScenarioInteractableValues(_loadedScenario);
        }

        /// <summary>
        /// DEFAULT leaves the state at RELOADED. RESTART then starts, since StartScenario accepts
        /// RELOADED. If the reload returns early, the start still runs and checks the state on its
        /// own. Other enum values do nothing.
        /// </summary>
        public void ReloadScenario(ScenarioReloadType reloadType)
        {
            switch (reloadType)
            {
                case ScenarioReloadType.DEFAULT:
                    ReloadInteractableValues();
                    break;
                case ScenarioReloadType.RESTART:
                    ReloadInteractableValues();
                    StartScenario();
                    break;
            }
        }
        
        /// <summary>
        /// Same as ReloadScenario except that RESTART awaits the instances starting one by one.
        /// </summary>
        public async Awaitable ReloadScenarioAsync(ScenarioReloadType reloadType)
        {
            switch (reloadType)
            {
                case ScenarioReloadType.DEFAULT:
                    ReloadInteractableValues();
                    break;
                case ScenarioReloadType.RESTART:
                    ReloadInteractableValues();
                    await StartScenarioAsync();
                    break;
            }
        }

        private void ReloadInteractableValues()
        {
            if (!Initialized)
            {
                Debug.LogError("Trying to reload interactable values while the scenario player has not been initialized.");
                return;
            }

            if (_linkedScenarioInstanceIndex == UNSET_LINKED_SCENARIO_INSTANCE_INDEX)
            {
                Debug.LogError($"Reloading interactable values without a linked scenario instance. No graphical changes can be made.");
                return;
            }

            // This compares the underlying enum values, so any state declared with a lower value
            // than STARTED is rejected.
            if (CurrentState < ScenarioState.STARTED)
            {
                Debug.LogError($"Reloading interactable values while the scenario has not started yet.");
                return;
            }

            IsReloading = true;
            // Defaults are restored before scenario values, which is the same order LoadScenario
            // uses.
            ReloadDefaultInteractableValues();
            ReloadScenarioInteractableValues();
            SetCurrentState(ScenarioState.RELOADED);
            IsReloading = false;
        }

        private void LoadDefaultInteractableValues(InteractableData[] interactableData)
        {
            SetCurrentState(ScenarioState.INITIALIZING_DEFAULT_VALUES);
            // Every instance gets the same data array, in array order.
            foreach (ScenarioInstance scenarioInstance in _loadedScenarioInstances)
            {
                scenarioInstance.LoadDefaultInteractableValues(interactableData);
            }
            SetCurrentState(ScenarioState.INITIALIZED_DEFAULT_VALUES);
        }

        private void ReloadDefaultInteractableValues()
        {
            foreach (ScenarioInstance scenarioInstance in _loadedScenarioInstances)
            {
                // Uses the data stored at Initialize and raises no state events, unlike the load
                // path.
                scenarioInstance.ReloadDefaultInteractableValues(_loadedInteractableData);
            }
        }

        private void LoadScenarioInteractableValues(ScenarioData scenarioData)
        {
            // Cleared before the refill so repeated LoadScenario calls do not duplicate entries.
            _scenarioInteractableComponents.Clear();
            InteractableUtility.InitializeScenarioInteractableList(scenarioData, _loadedInteractableComponents,
                _scenarioInteractableComponents);

            SetCurrentState(ScenarioState.INITIALIZING_SCENARIO_VALUES);

            // The array is generated once and shared by all instances; reload and start reuse it
            // later.
            _loadedScenarioActionData = GenerateActionDataFromScenarioData(scenarioData);
            foreach (ScenarioInstance scenarioInstance in _loadedScenarioInstances)
            {
                scenarioInstance.LoadScenarioInteractableValues(scenarioData, _loadedScenarioActionData);
            }

            SetCurrentState(ScenarioState.INITIALIZED_SCENARIO_VALUES);
        }

        private void ReloadScenarioInteractableValues()
        {
            foreach (ScenarioInstance scenarioInstance in _loadedScenarioInstances)
            {
                scenarioInstance.ReloadScenarioInteractableValues(_loadedScenarioActionData);
            }
        }
        #endregion

        #region Playback

        /// <summary>
        /// Accepts only INITIALIZED_SCENARIO_VALUES or RELOADED, so a start from STARTED, PAUSED or
        /// STOPPED is logged and ignored. The timer is zeroed before STARTING so that Update counts
        /// from 0.
        /// </summary>
        public void StartScenario()
        {
            if (CurrentState != ScenarioState.INITIALIZED_SCENARIO_VALUES
                && CurrentState != ScenarioState.RELOADED)
            {
                Debug.LogError($"Current state was {CurrentState} while trying to start the scenario.");
                return;
            }

            TimeSinceScenarioStarted = 0f;

            SetCurrentState(ScenarioState.STARTING);

            foreach (ScenarioInstance scenarioInstance in _loadedScenarioInstances)
            {
                scenarioInstance.Start(_loadedScenarioActionData);
            }

            SetCurrentState(ScenarioState.STARTED);
        }

        /// <summary>
        /// Instances are awaited one after another, and Update keeps the timer running while in
        /// STARTING. If an instance throws, the error is logged and the state stays STARTING, so
        /// Update never ticks the instances.
        /// </summary>
        public async Awaitable StartScenarioAsync()
        {
            try
            {
                if (CurrentState != ScenarioState.INITIALIZED_SCENARIO_VALUES
                    && CurrentState != ScenarioState.RELOADED)
                {
                    Debug.LogError($"Current state was {CurrentState} while trying to start the scenario.");
                    return;
                }

                TimeSinceScenarioStarted = 0f;

                SetCurrentState(ScenarioState.STARTING);

                foreach (ScenarioInstance scenarioInstance in _loadedScenarioInstances)
                {
                    await scenarioInstance.StartAsync(_loadedScenarioActionData);
                }

                SetCurrentState(ScenarioState.STARTED);
            }
            catch (Exception e)
            {
                Debug.LogError(e);
            }
        }

        /// <summary>
        /// Instances are paused before PAUSED is announced.
        /// </summary>
        public void PauseScenario()
        {
            if (CurrentState != ScenarioState.STARTED)
            {
                Debug.LogError($"Current state was {CurrentState} while trying to pause the scenario.");
                return;
            }

            foreach (ScenarioInstance scenarioInstance in _loadedScenarioInstances)
            {
                scenarioInstance.Pause();
            }

            SetCurrentState(ScenarioState.PAUSED);
        }

        /// <summary>
        /// CONTINUED is announced before the instances resume. STARTED is then set without an
        /// event, so listeners see CONTINUED as the resume signal.
        /// </summary>
        public void ContinueScenario()
        {

            if (CurrentState != ScenarioState.PAUSED)
            {
                Debug.LogError($"Current state was {CurrentState} while trying to pause the scenario.");
                return;
            }

            SetCurrentState(ScenarioState.CONTINUED);

            foreach (ScenarioInstance scenarioInstance in _loadedScenarioInstances)
            {
                
                scenarioInstance.Continue();
            }

            SetCurrentState(ScenarioState.STARTED, false);
        }


        /// <summary>
        /// Stopping is allowed from STARTED, PAUSED or RELOADED; a stop from STOPPED or before the
        /// start is rejected.
        /// </summary>
        public void StopScenario()
        {
            if (CurrentState != ScenarioState.STARTED
                && CurrentState != ScenarioState.PAUSED
                && CurrentState != ScenarioState.RELOADED)
            {
                Debug.LogError($"Current state was {CurrentState} while trying to stop the scenario.");
                return;
            }

            // Stop all instances.
            foreach (ScenarioInstance scenarioInstance in _loadedScenarioInstances)
            {
                scenarioInstance.Stop();
            }

            SetCurrentState(ScenarioState.STOPPED);
        }

        /// <summary>
        /// Called after scenario is finished and we need to clear scenario data for reinitialization.
        /// While this method does not affect the scenario components directly, this will enable a new scenario to be loaded and executed once <see cref="Initialize"/> is called.
        /// </summary>
        public void ResetScenarioStateValues()
        {
            // Does nothing when the player is not initialized. It clears the per-run data,
            // including the relations dictionary, so LoadRelations can add its keys again.
            // _loadedScenario is kept, and the final NONE state is set without an event.
            if (!Initialized)
            {
                return;
            }
            Debug.Log($"[Scenario] Resetting scenario state values.");

            // Subinstances not cleared here are Cleared along with the ScenarioVariables in the player. Try avoiding another possible clear implementation just to confirm cleanup.
            TimeSinceScenarioStarted = 0f;
            _linkedScenarioInstanceIndex = UNSET_LINKED_SCENARIO_INSTANCE_INDEX;
            foreach (ScenarioInstance scenarioInstance in _loadedScenarioInstances)
            {
                scenarioInstance.Clear();
            }

            _loadedScenarioInstances = null;

            _loadedScenarioActionData = null;

            _loadedInteractableData = null;

            _loadedRelations.Clear();

            _loadedInteractableComponents.Clear();
            _scenarioInteractableComponents.Clear();

            Initialized = false;
            SetCurrentState(ScenarioState.NONE, false);
        }

        #endregion

        #region Request
        /// <summary>
        /// Requests outside STARTED are dropped without a log. The index is checked before the
        /// change data itself is validated.
        /// </summary>
        public void RequestScenarioChanges(ChangeInfo changeInfo)
        {
            if (CurrentState != ScenarioState.STARTED)
            {
                return;
            }

            // The index selects the target instance; with one instance only 0 passes.
            int instanceIndex = changeInfo.scenarioInstanceIndex;
            if (instanceIndex < 0 || instanceIndex >= _loadedScenarioInstances.Length)
            {
                Debug.LogError($"[Scenario] Scenario player received request for change with out of range instance index {instanceIndex}.");
                return;
            }

            if (!changeInfo.IsValid())
            {
                Debug.LogWarning($"[Scenario] Scenario player received request for change with invalid data: {changeInfo}");
                return;
            }

            Debug.Log($"[ScenarioInstance] Retrieved request for change: {changeInfo}");
            _loadedScenarioInstances[instanceIndex].RequestChange(changeInfo);
        }

        public void RequestChangeCancelation(ChangeCancelationInfo cancelationInfo)
        {
            if (CurrentState != ScenarioState.STARTED)
            {
                return;
            }

            // Same index rule as change requests; the cancelation goes only to the instance it
            // names.
            int instanceIndex = cancelationInfo.scenarioInstanceIndex;
            if (instanceIndex < 0 || instanceIndex >= _loadedScenarioInstances.Length)
            {
                Debug.LogError($"[Scenario] Scenario player received request for cancelation with out of range instance index {instanceIndex}.");
                return;
            }

            if (CurrentState != ScenarioState.STARTED)
            {
                Debug.LogWarning($"[Scenario] Scenario player received request for cancelation while it has not started yet, current state was {CurrentState}.");
                return;
            }

            // The cancelation data is validated by its own check before it is forwarded.
            if (!cancelationInfo.CheckValidity())
            {
                Debug.LogWarning($"[Scenario] Scenario player received request for cancelation with invalid data: {cancelationInfo}");
                return;
            }

            Debug.Log($"[ScenarioInstance] Retrieved request for cancelation: {cancelationInfo}");
            _loadedScenarioInstances[instanceIndex].RequestChangeCancelation(cancelationInfo);
        }

        #endregion Request

        /// <summary>
        /// Returns a copy, so callers cannot alter the internal list.
        /// </summary>
        public InteractableComponent[] GetScenarioInteractableComponents() => _scenarioInteractableComponents.ToArray();

        /// <summary>
        /// Also a copy of the internal list.
        /// </summary>
        public InteractableComponent[] GetLoadedInteractableComponents() => _loadedInteractableComponents.ToArray();

        public int GetLoadedInteractableComponentCount() => _loadedInteractableComponents.Count;

        /// <summary>
        /// Returns an empty array rather than null when the type is missing, for example before
        /// Initialize or after a reset.
        /// </summary>
        public RelationData[] GetRelations(SimulationType type)
        {
            if (!_loadedRelations.TryGetValue(type, out RelationData[] relationData))
            {
                return Array.Empty<RelationData>();
            }

            return relationData;
        }

        /// <summary>
        /// A relation that touches any interactable used by the user goes to USER_SIMULATED. A
        /// relation that touches none, or that ScenarioUtility says needs scenario simulation, goes
        /// to SCENARIO_SIMULATED. A user relation flagged as needing scenario simulation lands in
        /// both lists, a relation touching no user interactable goes to the scenario list only, and
        /// so every relation ends up in at least one list.
        /// </summary>
        private void LoadRelations()
        {
            InteractableData[] usedByUserData = InteractableUtility.UsedByUser(_loadedInteractableData);
            RelationData[] allRelations = _loadedScenario.scenarioContent.relations;

            List<RelationData> userSimulationRelations = new();
            List<RelationData> scenarioSimulationRelations = new();

            foreach (RelationData condition in allRelations)
            {
                bool containsAnyUserInteractable = RelationUtility.ContainsAnyInteractableInConditions(condition, usedByUserData);
                if (containsAnyUserInteractable)
                {
                    userSimulationRelations.Add(condition);
                }

                if (!containsAnyUserInteractable || ScenarioUtility.RequiresScenarioSimulation(condition, _loadedInteractableData))
                {
                    scenarioSimulationRelations.Add(condition);
                }
            }

            _loadedRelations.Add(SimulationType.USER_SIMULATED, userSimulationRelations.ToArray());
            _loadedRelations.Add(SimulationType.SCENARIO_SIMULATED, scenarioSimulationRelations.ToArray());
        }

        /// <summary>
        /// INDIVIDUAL builds one instance per player, for example indices 0, 1 and 2 for three
        /// players, or a single instance for zero players. GROUP, LOCAL and DEBUG build one
        /// instance with index 0.
        /// </summary>
        private void LoadScenarioInstancesForPlayMode(ScenarioLoadContext context)
        {
            // Clearing here to serve as a correct fallback value. When linking a node we want this to be locally tracked.
            _linkedScenarioInstanceIndex = UNSET_LINKED_SCENARIO_INSTANCE_INDEX;
            ScenarioPlayMode playMode = context.playMode;
            switch (playMode)
            {
                case ScenarioPlayMode.INDIVIDUAL:
                    int arraySize = context.playerCount == 0 ? 1 : context.playerCount;
                    _loadedScenarioInstances = new ScenarioInstance[arraySize];
                    for (int i = 0; i < _loadedScenarioInstances.Length; i++)
                    {
                        _loadedScenarioInstances[i] = new ScenarioInstance(this, context, i);
                    }
                    break;
                case ScenarioPlayMode.GROUP:
                case ScenarioPlayMode.LOCAL:
                case ScenarioPlayMode.DEBUG:
                    _loadedScenarioInstances = new[]
                    {
                        new ScenarioInstance(this, context, 0)
                    };
                    break;
            }

            // Runs once the whole array exists, so every instance loads its interactable instances
            // right after construction.
            foreach (ScenarioInstance scenarioInstance in _loadedScenarioInstances)
            {
                scenarioInstance.LoadInteractableInstances();
            }
        }

        private void ClearComponents()
        {
            _loadedInteractableComponents.Clear();
        }

        /// <summary>
        /// Generates scenario action data from all interactable parameters within the scenario.
        /// </summary>
        private ScenarioActionData[] GenerateActionDataFromScenarioData(ScenarioData scenarioData)
        {

            // Produces one entry per parameter of each interactable, in interactable order and
            // then parameter order. For example, two interactables with 3 and 1 parameters give 4
            // entries.
            List<InteractableData> interactableData = scenarioData.scenarioContent.interactables;
            List<ScenarioActionData> actionData = new();
            foreach (InteractableData iData in interactableData)
            {
                InteractableData data = iData;
                foreach (ParameterData parameter in data.interactableContent.parameters)
                {
                    actionData.Add(ScenarioActionData.FromInteractableData(data, parameter, parameter.fields));
                }
            }

            return actionData.ToArray();
        }

        #region Util Methods

        /// <summary>
        /// The state is assigned before the event fires, so handlers that read CurrentState see the
        /// new value.
        /// </summary>
        private void SetCurrentState(ScenarioState newState, bool invokeEvent = true)
        {
            CurrentState = newState;
            if (invokeEvent)
            {
                ScenarioStateChanged?.Invoke(newState);
            }
        }

        /// <summary>
        /// Subscribed only to the linked instance by SetLinkedScenarioInstance.
        /// </summary>
        private void OnLinkedScenarioEvaluated(SimulationType type)
        {
            ScenarioEvaluated?.Invoke(type);
        }

        private static void LogState(ScenarioState state)
        {
            Debug.Log($"[ScenarioPlayer] Scenario is - {state}");
        }

        #endregion
    }
}
