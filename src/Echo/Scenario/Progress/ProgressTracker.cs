/*
 * Keeps one ProgressRecorder per player id and drives all of them from the scenario player's state
 * changes. STARTED stamps the start time and starts every recorder, STOPPED stops them, and NONE
 * clears everything. Record adds a player when tracking is enabled and the current state allows
 * it. GetPlayThroughContent reads a player's result only once the scenario has stopped.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Echo.Scenario.Progress
{
    public class ProgressTracker : MonoBehaviour
    {
        #region SETTINGS
        
        [Header("References")]
        [SerializeField]
        private ScenarioPlayer _scenarioPlayer;
        
        [Header("Settings")]
        [SerializeField]
        private ProgressTrackingType _tracking;

        public ProgressTrackingType Tracking => _tracking;
        
        #endregion
        
        #region RECORDING
        
        /// <summary>
        /// Keyed by player id, so each player has at most one recorder until Clear empties the
        /// dictionary.
        /// </summary>
        private readonly Dictionary<string, ProgressRecorder> _recorders = new Dictionary<string, ProgressRecorder>();

        private const float MIN_RECORDING_TIME = 5;

        private float _startTime;
        
        /// <summary>
        /// Example: a start at Time.time 12 gives false at 16.5 and true from 17 onwards. After
        /// Clear the start is 0, so the check measures game time since startup.
        /// </summary>
        public bool HasReachedMinimumRecordingTime => Time.time - _startTime >= MIN_RECORDING_TIME;
        
        public bool HasRecorders => _recorders.Count > 0;
        
        #endregion

        #region UNITY EVENTS

        private void Awake()
        {
            // Subscribed for the component's lifetime and released in OnDestroy.
            _scenarioPlayer.ScenarioStateChanged += OnScenarioStateChanged;
        }

        private void OnDestroy()
        {
            _scenarioPlayer.ScenarioStateChanged -= OnScenarioStateChanged;
        }
        
        #endregion

        #region PUBLIC METHODS

        public void Clear()
        {
            _startTime = 0;
            
            _recorders.Clear();
        }

        public void Record(IPlayer player)
        {
            if(_tracking == ProgressTrackingType.DISABLED)
            {
                Debug.LogError("[ProgressTracker] Progress tracking is not enabled. Cannot record progress.");
                return;
            }

            // States from ABORTING to STOPPING in enum order refuse registration. The only
            // exception is STARTED when the loaded scenario uses auto-start.
            if (_scenarioPlayer.CurrentState >= ScenarioState.ABORTING && 
                _scenarioPlayer.CurrentState <= ScenarioState.STOPPING)
            {
                if (!(_scenarioPlayer.CurrentState == ScenarioState.STARTED 
                      && _scenarioPlayer.LoadedScenario.scenarioContent.meta.usesAutoStart))
                {
                    Debug.LogError($"[ProgressTracker] Cannot record progress. Scenario has already started. Current state was {_scenarioPlayer.CurrentState}.");
                    return;
                }
            }
            
            if (_recorders.ContainsKey(player.Id))
            {
                Debug.LogError($"[ProgressTracker] Recorder for player {player.Id} already exists.");
                return;
            }
            
            Debug.Log($"[Progress Tracker] Recording progress for player {player.Name}.");
            
            ScenarioData scenario = _scenarioPlayer.LoadedScenario;
            
            ProgressRecorder recorder = new ProgressRecorder(scenario.scenarioIdentifier);
            
            _recorders.Add(player.Id, recorder);
            
            // A player registered after the start begins timing at once, because the STARTED event
            // that starts the other recorders has already passed.
            if (_scenarioPlayer.CurrentState == ScenarioState.STARTED)
            {
                recorder.RecordStart();
            }
        }

        public PlayThroughContent GetPlayThroughContent(IPlayer player)
        {
            // Timing is only final once STOPPED; in any other state a default content is returned
            // with an error log.
            if(_scenarioPlayer.CurrentState != ScenarioState.STOPPED)
            {
                Debug.LogError($"[ProgressTracker] Cannot export progress. Scenario is not stopped. Current state was {_scenarioPlayer.CurrentState}.");
                return default;
            }
            
            if (!_recorders.TryGetValue(player.Id, out ProgressRecorder recorder))
            {
                Debug.LogError($"[ProgressTracker] Recorder for player {player.Id} does not exist.");
                return default;
            }

            PlayThroughContent content;

            content.scenarioIdentifier = recorder.scenarioIdentifier;
            content.timings = recorder.GetTimingData();
            
            return content;
        }
        
        #endregion
        
        #region EVENTS

        private void OnScenarioStateChanged(ScenarioState newState)
        {
            // Any state other than these three is ignored.
            switch (newState)
            {
                case ScenarioState.STARTED:
                    OnScenarioStart();
                    break;
                
                case ScenarioState.STOPPED:
                    OnScenarioStop();
                    break;
                
                case ScenarioState.NONE:
                    Clear();
                    break;
            }
        }

        private void OnScenarioStart()
        {
            _startTime = Time.time;
            
            foreach (ProgressRecorder recorder in _recorders.Values)
            {
                recorder.RecordStart();
            }
        }
        
        private void OnScenarioStop()
        {
            foreach (ProgressRecorder recorder in _recorders.Values)
            {
                recorder.RecordStop();
            }
        }
        
        #endregion
    }
}
