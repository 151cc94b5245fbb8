/*
 * Turns a rotation parameter into a constraint that becomes active while an input action is held,
 * every referenced condition holds, and the value moves from the last recorded value onto or
 * across one of three threshold angles. The input callbacks set a held flag and write phases into
 * a fixed-size snapshot buffer. Evaluation reads and advances that buffer before it tests any
 * threshold. OnValueUpdate keeps the comparison start point, and an optional toggle swaps both the
 * threshold set and the buffer size.
 */
using Echo.Shared;
using UnityEngine;
using UnityEngine.InputSystem;
using Newtonsoft.Json.Linq;
using System.Linq;

namespace Echo.Scenario.Constraints
{
    public class BaseOrColumnRotationAngleConstraint : ParameterConstraint
    {
        [Header("Settings")]
        [SerializeField]
        private InputAction _inputAction;
        
        [Space]
        [SerializeField]
        private int _snapshotCount = 6;

        [Header("References")]
        [SerializeField]
        private ParameterConditionReference[] _conditions;
        
        [SerializeField]
        private ParameterToggleGameObjects _4dctActive;

        /// <summary>
        /// Fixed-size buffer of input phases: the input callbacks Set a phase, while evaluation and
        /// Remove push one with Update. It is rebuilt, and its contents dropped, on link, on
        /// reinitialize and whenever EnsureCorrectSnapshotSize changes its size.
        /// </summary>
        private OverwriteArray<InputActionPhase> _snapshots;
        /// <summary>
        /// Threshold angles the parameter value is tested against; they are replaced together with
        /// the snapshot buffer whenever the toggle state changes the buffer size.
        /// </summary>
        private JValue[] _conditionJValues;
        private JValue _initialValue;
        /// <summary>
        /// Start point of the crossing test: the value kept by OnValueUpdate while every condition
        /// held; it starts at, and resets to, the value captured at link time.
        /// </summary>
        private JValue _lastValue;

        /// <summary>
        /// True between the action's started and canceled callbacks, so the constraint can only
        /// activate while the input is held.
        /// </summary>
        private bool _isActionBeingPerformed;

        /// <summary>
        /// Buffer size used while the toggle is on; otherwise _snapshotCount applies.
        /// </summary>
        private const int SNAPSHOT_COUNT_4DCT = 10;

        /// <summary>
        /// These defaults are the only thresholds when no toggle is assigned, and they equal the
        /// toggle-off set in EnsureCorrectSnapshotSize.
        /// </summary>
        private void Awake()
        {            
            // we need this so we can receive down increments in other angles besides the first initial one (e.g. direction 1, 2 or 3) 
            string[] rotationMinMaxValues = { "90.0", "0.0", "-90.0" };
            _conditionJValues =
                rotationMinMaxValues.Select(JValueUtility.ParseToParameterDataType).ToArray();
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            
            _inputAction.Enable();
            _inputAction.started += OnInputActionStarted;
            _inputAction.canceled += OnInputActionCanceled;
        }

        protected override void OnDisable()
        {
            base.OnDisable();
            
            _inputAction.started -= OnInputActionStarted;
            _inputAction.canceled -= OnInputActionCanceled;
            _inputAction.Disable();
        }

        public override void OnLinkedToComponent(ParameterComponentBase parameterComponent)
        {
            base.OnLinkedToComponent(parameterComponent);

            // The buffer starts with every slot Canceled, so no press counts as pending until the
            // input actually starts.
            _snapshots = new OverwriteArray<InputActionPhase>(_snapshotCount, InputActionPhase.Canceled);
            
            _isActionBeingPerformed = false;
            
            ParameterInstance instance = parameterComponent.GetBaseInstance();

            _initialValue = instance.GetCurrentJValue();
            _lastValue = _initialValue;
        }

        protected override bool OnEvaluate(ParameterComponentBase parameterComponent)
        {
            if (!_isActionBeingPerformed)
            {
                return false;
            }

            // Any condition reporting false blocks activation; with an empty array Any returns
            // false and this check passes.
            if (_conditions.Any(condition => !condition.IsTrue()))
            {
                return false;
            }

            // A pending press that this call turns over to Canceled suppresses activation for this
            // evaluation only.
            if (TryIncrementPressedSnapshot())
            {
                return false;
            }

            ParameterInstance instance = parameterComponent.GetBaseInstance();
            
            JValue currentRotationAngle = instance.GetCurrentJValue();

            // Each threshold is checked against the step from _lastValue to the current value; the
            // first one CrossesOrEquals reports ends the loop with true, and if none is reported
            // the constraint stays inactive.
            foreach (JValue @value in _conditionJValues)
            {
                if (JValueUtility.CrossesOrEquals(_lastValue, currentRotationAngle, @value))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Finds the first Started entry; with none it returns false and leaves the buffer
        /// unchanged. Otherwise it pushes Canceled with Update and returns true when the slot that
        /// held Started now reads Canceled, so the result depends on how Update moves entries
        /// through the buffer.
        /// </summary>
        private bool TryIncrementPressedSnapshot()
        {
            // In the event that the expeller is set to 4DCT, we need one more snapshot for the input because we have one more rotation angle "step" increment
            EnsureCorrectSnapshotSize();

            int pressedIndex = _snapshots.IndexOf(InputActionPhase.Started);

            if (pressedIndex == -1)
            {
                return false;
            }

            _snapshots.Update(InputActionPhase.Canceled);

            return _snapshots[pressedIndex] == InputActionPhase.Canceled;
        }

        public override void OnValueUpdate(ParameterComponentBase parameterComponent)
        {
            // Values arriving while any condition is false are not recorded, so the next crossing
            // test spans from the last value seen under valid conditions.
            if (_conditions.Any(condition => !condition.IsTrue()))
            {
                return;
            }
            
            ParameterInstance instance = parameterComponent.GetBaseInstance();
            _lastValue = instance.GetCurrentJValue();
        }

        /// <summary>
        /// Remove does not restore the parameter; it pushes a Started phase so that later
        /// evaluations find a pending press in TryIncrementPressedSnapshot.
        /// </summary>
        public override void Remove(ParameterComponentBase parameterComponent)
        {
            _snapshots.Update(InputActionPhase.Started);
        }

        public override void OnReInitialize(ParameterComponentBase parameterComponent)
        {
            base.OnReInitialize(parameterComponent);

            // Uses _snapshotCount even when the toggle is on; EnsureCorrectSnapshotSize resizes
            // the buffer at the next evaluation that reaches it.
            _snapshots = new OverwriteArray<InputActionPhase>(_snapshotCount, InputActionPhase.Canceled);
            _lastValue = _initialValue;
            _isActionBeingPerformed = false;
        }

        /// <summary>
        /// The started and canceled callbacks keep the held flag and the buffer in step; OnEvaluate
        /// checks the flag before anything else.
        /// </summary>
        private void OnInputActionStarted(InputAction.CallbackContext context)
        {
            _isActionBeingPerformed = true;
            _snapshots.Set(InputActionPhase.Started);
        }

        private void OnInputActionCanceled(InputAction.CallbackContext context)
        {
            _isActionBeingPerformed = false;
            _snapshots.Set(InputActionPhase.Canceled);
        }
        
        /// <summary>
        /// Does nothing without a toggle reference. It rebuilds only when the buffer size does not
        /// match the toggle state, so repeated calls in the same state keep the buffer and its
        /// pending entries, while a rebuild resets every slot to Canceled.
        /// </summary>
        private void EnsureCorrectSnapshotSize()
        {
            if (_4dctActive == null)
            {
                return;
            }
            
            if (_4dctActive.Instance.currentValue && _snapshots.Count != SNAPSHOT_COUNT_4DCT)
            {
                // we need this so we can receive down increments in other angles besides the first initial one (e.g. direction 1, 2 or 3) 
                string[] rotationMinMaxValues = { "-180.0", "0.0", "-90.0" };
                _conditionJValues =
                    rotationMinMaxValues.Select(JValueUtility.ParseToParameterDataType).ToArray();

                _snapshots = new OverwriteArray<InputActionPhase>(SNAPSHOT_COUNT_4DCT, InputActionPhase.Canceled);
            }
            else if (!_4dctActive.Instance.currentValue && _snapshots.Count != _snapshotCount)
            {
                // we need this so we can receive down increments in other angles besides the first initial one (e.g. direction 1, 2 or 3) 
                string[] rotationMinMaxValues = { "90.0", "0.0", "-90.0" };
                _conditionJValues =
                    rotationMinMaxValues.Select(JValueUtility.ParseToParameterDataType).ToArray();

                _snapshots = new OverwriteArray<InputActionPhase>(_snapshotCount, InputActionPhase.Canceled);
            }
        }
    }
}
