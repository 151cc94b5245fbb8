/*
 * Counts up a delay, then counts up action time until the configured duration is reached. When
 * synchronization info is present, the first Update moves both counters forward to the time
 * already elapsed in the scenario.
 */
using UnityEngine;

namespace Echo.Scenario
{
    public class ScenarioAction : ParameterAction
    {
        /// <summary>
        /// Scales the time since retrieval before it is added to the scenario's elapsed time.
        /// </summary>
        private const float SYNCHRONIZATION_OVERSHOOT_COMPENSATION_FACTOR = 0.85f;
        
        public ScenarioActionData data;
        public SynchronizationInfo? synchronizationInfo;
        public float currentDelayTime;
        private bool _isSynchronized;
        
        public override bool IsFinished => currentActionTime >= data.duration;
        public override bool IsDelayed => currentDelayTime < data.delay;
        
        public override void Update(float deltaTime)
        {
            // Runs once, before this frame's delta is applied; the delta is then added on top of
            // the synchronized time.
            if (synchronizationInfo.HasValue && !_isSynchronized)
                Synchronize();
            
            if (IsDelayed)
            {
                currentDelayTime += deltaTime;
            }
            else
            {
                currentActionTime += deltaTime;
            }
        }

        /// <summary>
        /// Example with delay 3 and duration 5: 10 since scenario start and 2 since retrieval give
        /// 10 + 2 * 0.85 = 11.7. The delay becomes Min(11.7, 3) = 3, and action time becomes
        /// Clamp(8.7, 0, 5) = 5, which finishes the action.
        /// </summary>
        private void Synchronize()
        {
            double simulationTimePassed = synchronizationInfo.Value.ElapsedTimeSinceScenarioStart;
            double retrievalTimePassed = synchronizationInfo.Value.ElapsedTimeSinceRetrieval * SYNCHRONIZATION_OVERSHOOT_COMPENSATION_FACTOR;
            
            float totalTimePassed = (float)(simulationTimePassed + retrievalTimePassed);
            
            if (IsDelayed)
            {
                currentDelayTime = Mathf.Min(totalTimePassed, data.delay);
                currentActionTime = Mathf.Clamp(totalTimePassed - data.delay, 0f, data.duration);
            }
            else
            {
                currentActionTime = Mathf.Min(totalTimePassed, data.duration);
            }
            
            _isSynchronized = true;
        }

        public override void OnRelease()
        {
            base.OnRelease();
            data = new ScenarioActionData();
            synchronizationInfo = null;
            _isSynchronized = false;
            currentDelayTime = 0f;
        }

        public override string ToString()
        {
            return $"time:{currentActionTime}, IsFinished:{IsFinished}";
        }
    }
}
