/*
 * Watches desktop input each frame and, after a set number of seconds with none, evaluates a list
 * of conditional relations once. On the next input after that it evaluates a second list. Update
 * polls GetDesktopInput, resets the timer on input, and fires the inactive transition when the
 * timer passes the threshold. Both transitions look up the scenario data provider on first use and
 * stop if it is missing or the scenario cannot be interacted with. They then write each matching
 * relation's action values into scenario parameters as local explore values.
 */
using Echo.Scenario;
using Echo.Shared;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Echo
{
    public class InactivityObserver : MonoBehaviour
    {
        [Header("Relations On Inactivity")]
        [SerializeField]
        private RawRelationData[] _inActiveRelations;

        [Header("Actions On Activity")]
        [SerializeField]
        private RawRelationData[] _activeRelations;

        [Header("Settings")]
        [SerializeField, InspectorName("Inactive Time Threshold (S)")]
        private float _inactiveTimeThreshold = 300;
        /// <summary>
        /// Seconds since the last detected input; grows by Time.deltaTime every frame and is set
        /// back to zero by ResetActivity.
        /// </summary>
        private float _timeInactive = 0;
        /// <summary>
        /// True until the first input of the session; while it is true, input never triggers the
        /// active relations.
        /// </summary>
        private bool _initialActivity = true;
        private bool _isInactive = false;
        private IScenarioDataProvider _dataProvider;
        
        private void Update()
        {
            var userDidInteract = GetDesktopInput();
            if (userDidInteract)
            {
                // Only the inactive-to-active edge fires. For example, if 300 s pass before any
                // input at all, the inactive list runs, but that first input only clears
                // _initialActivity and resets the timer.
                if (!_initialActivity && _isInactive) OnBecameActive();
                if (_initialActivity) _initialActivity = false;
                ResetActivity();
            }
            // _isInactive keeps the inactive relations from running again each frame until input
            // resets it.
            if (!_isInactive && _timeInactive > _inactiveTimeThreshold)
            {
                _isInactive = true;
                OnBecameInactive();
            }
            _timeInactive += Time.deltaTime;
        }

        private void OnBecameInactive()
        {
            if (!InitializeDataProvider()) return;
            if (!_dataProvider.CanInteractWithScenario()) return;
            Debug.Log($"Inactivity observer detected inactivity after {_inactiveTimeThreshold} seconds. Evaluating conditional actions.");
            EvaluateRelationData(_inActiveRelations);
        }

        private void OnBecameActive()
        {
            if (!InitializeDataProvider()) return;
            if (!_dataProvider.CanInteractWithScenario()) return;
            Debug.Log($"Inactivity observer detected activity. Evaluating conditional actions.");
            EvaluateRelationData(_activeRelations);
        }

        private void EvaluateRelationData(RawRelationData[] relations)
        {
            foreach (var relation in relations)
            {
                if (relation.EvaluateConditions(_dataProvider))
                {
                    foreach (var action in relation.actions)
                    {
                        var newValue = JValueUtility.ParseToParameterDataType(action.newValue);
                        LoadActionValue(action.parameter, newValue);
                    }
                }
            }
        }

        private void LoadActionValue(ParameterInfo info, JValue value)
        {
            // A missing parameter logs an error and skips only this action; the remaining actions
            // still load.
            var param = _dataProvider.GetParameter(info.interactableIdentifier, info.parameterTitle);
            if (param == null)
            {
                Debug.LogError("Failed to load condition action from inactivity observer. Parameter not found. Make sure it is part of the scenario.");
                return;
            }
            Debug.Log($"Loading local value {value} for {info.parameterTitle} of interactable {info.interactableIdentifier}.");
            param.LoadValue(value, ChangeType.LOCAL_EXPLORE_VALUE);
        }

        private bool InitializeDataProvider()
        {
            // The data provider already exists, avoid searching for a new one.
            if (_dataProvider != null) return true;

            _dataProvider = TaggedGameObjects.Provider.GetComponentInChildren<IScenarioDataProvider>(true);
            if (_dataProvider == null) return false;
            return true;
        }

        private void ResetActivity()
        {
            _timeInactive = 0;
            _isInactive = false;
        }
        
        private bool GetDesktopInput()
        {
            foreach (var key in UnityEngine.InputSystem.Keyboard.current.allKeys)
            {
                if (key.isPressed) return true;
            }
            if (UnityEngine.InputSystem.Joystick.current != null)
            {
                foreach (var key in UnityEngine.InputSystem.Joystick.current.allControls)
                {
                    if (key.magnitude > 0) return true;
                }
            }
            // Mouse buttons count only on the frame they are pressed, and mouse movement is not
            // checked. Keys and joystick controls count for as long as they are held or deflected.
            if (UnityEngine.InputSystem.Mouse.current.rightButton.wasPressedThisFrame ||
                UnityEngine.InputSystem.Mouse.current.leftButton.wasPressedThisFrame ||
                UnityEngine.InputSystem.Mouse.current.middleButton.wasPressedThisFrame)
            {
                return true;
            }
            return false;
        }
        
    }
}
