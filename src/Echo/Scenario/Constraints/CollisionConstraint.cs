/*
 * Keeps a float parameter constraint active while at least one collision provider has reported an
 * enter without its matching exit. Value updates feed a snapshot buffer, and Remove loads the
 * buffer's First value back into the parameter. Collision events change a counter only after
 * linking. Remove also sets a flag that makes the next evaluation return false once. Only
 * FloatInstance parameters are handled; other instance types log a warning.
 */
using Echo.Shared;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Echo.Scenario.Constraints
{
    public class CollisionConstraint : ParameterConstraint
    {
        #region STATE
        
        [Header("Settings")]
        [SerializeField]
        [Tooltip("The amount of snapshots to keep to return to the last value. Adjust based on the speed the parameter is updated.")]
        private int _snapshotCount = 6;
        
        [SerializeField]
        [Tooltip("The minimal difference between snapshots to be considered different.")]
        private float _minimalSnapshotDifference = 0.05f;
        
        [Header("Providers")]
        [SerializeField]
        private CollisionStateProvider[] _stateProviders;

        /// <summary>
        /// Net number of enters minus exits from all providers since linking. Example: two enters
        /// and one exit leave 1, so the constraint evaluates as active.
        /// </summary>
        private int _collisionCount;
        
        /// <summary>
        /// Recent float values of the parameter; its First entry is what Remove loads back.
        /// </summary>
        private OverwriteArray<float> _snapshots;
        /// <summary>
        /// Value captured at link time; reinitialization refills the buffer with it rather than
        /// with the current value.
        /// </summary>
        private float _initialSnapshot;
        /// <summary>
        /// Set by Remove and cleared by the next OnEvaluate, which then reports inactive once.
        /// </summary>
        private bool _isRemoved;
        
        /// <summary>
        /// Collision events before linking are ignored, so the counter only reflects contacts seen
        /// while linked.
        /// </summary>
        private bool _isLinked;

        #endregion

        #region UNITY EVENTS
        
        protected override void OnEnable()
        {
            base.OnEnable();
            
            // Listeners are added for each provider here and removed in OnDisable, so disabling
            // and re-enabling the component does not register them twice.
            foreach (CollisionStateProvider provider in _stateProviders)
            {
                provider.CollisionEnter.AddListener(OnCollisionEnter);
                provider.CollisionExit.AddListener(OnCollisionExit);
            }
        }

        protected override void OnDisable()
        {
            base.OnDisable();
            
            foreach (CollisionStateProvider provider in _stateProviders)
            {
                provider.CollisionEnter.RemoveListener(OnCollisionEnter);
                provider.CollisionExit.RemoveListener(OnCollisionExit);
            }
        }
        
        #endregion
        
        #region LIFECYCLE METHODS

        public override void OnLinkedToComponent(ParameterComponentBase parameterComponent)
        {
            base.OnLinkedToComponent(parameterComponent);
            
            ParameterInstance instance = parameterComponent.GetBaseInstance();
            
            // For a non-float instance _snapshots stays unset, yet _isLinked still becomes true
            // and collisions are counted.
            if (instance is FloatInstance floatInstance)
            {
                _initialSnapshot = floatInstance.currentValue;
                _snapshots = new OverwriteArray<float>(_snapshotCount, _initialSnapshot);
                // The buffer is given this predicate to consult when values are updated; it
                // compares each new value against the stored entries.
                _snapshots.condition = ContainsMinimalSnapshotDifference;
            }
            else
            {
                Debug.LogWarning($"instance type {instance.GetType()} is not supported by {GetType()}");
            }
            
            _isLinked = true;
        }
        
        public override void OnValueUpdate(ParameterComponentBase parameterComponent)
        {
            ParameterInstance instance = parameterComponent.GetBaseInstance();

            if (instance is FloatInstance floatInstance)
            {
                _snapshots.Update(floatInstance.currentValue);
            }
            else
            {
                Debug.LogWarning($"instance type {instance.GetType()} is not supported by {GetType()}");
            }
        }

        public override void OnReInitialize(ParameterComponentBase parameterComponent)
        {
            // The counter and removal flag are cleared as well, so a new run starts inactive with
            // the link-time value in every slot.
            _snapshots = new OverwriteArray<float>(_snapshotCount, _initialSnapshot);
            _snapshots.condition = ContainsMinimalSnapshotDifference;
            
            _collisionCount = 0;
            _isRemoved = false;
        }
        
        #endregion
        
        #region EVALUATE
        
        protected override bool OnEvaluate(ParameterComponentBase parameterComponent)
        {
            // Example: with one collision still active, the evaluation right after Remove returns
            // false, and the one after that returns true again.
            if (_isRemoved)
            {
                _isRemoved = false;
                return false;
            }
            
            return _collisionCount > 0;
        }
        
        #endregion
        
        #region REMOVE

        public override void Remove(ParameterComponentBase parameterComponent)
        {
            ParameterInstance instance = parameterComponent.GetBaseInstance();

            if (instance is FloatInstance)
            {
                // Loaded as a LOCAL_EXPLORE_VALUE change, which moves the parameter back to the
                // buffered value.
                JValue floatValue = new JValue(_snapshots.First);
                
                instance.LoadValue(floatValue, ChangeType.LOCAL_EXPLORE_VALUE);
            }
            else
            {
                Debug.LogWarning($"instance type {instance.GetType()} is not supported by {GetType()}");
            }
            
            _isRemoved = true;
        }
        
        #endregion

        #region PRIVATE METHODS

        private void OnCollisionEnter()
        {
            if (!_isLinked)
            {
                return;
            }
            
            _collisionCount++;
        }

        private void OnCollisionExit()
        {
            if (!_isLinked)
            {
                return;
            }
            
            _collisionCount--;
        }
        
        /// <summary>
        /// Returns true when newValue lies within _minimalSnapshotDifference of any stored entry.
        /// Example: with entries 1.00 and 1.20 and a threshold of 0.05, 1.03 returns true and 1.10
        /// returns false. An empty array returns false.
        /// </summary>
        private bool ContainsMinimalSnapshotDifference(float[] array, float newValue)
        {
            for (int i = 0; i < array.Length; i++)
            {
                if (Mathf.Abs(array[i] - newValue) < _minimalSnapshotDifference)
                {
                    return true;
                }
            }

            return false;
        }

        #endregion
    }
}
