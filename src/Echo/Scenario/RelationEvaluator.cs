/*
 * Declares a snapshot of server and local clock readings, and the abstract base for relation
 * evaluators. The evaluators share one list of interactable instances and implement condition
 * evaluation for changed parameters and cancellation of pending actions.
 */
using System.Collections.Generic;

namespace Echo.Scenario
{
    public readonly struct SynchronizationInfo
    {
        /// <summary>
        /// Measured in seconds.
        /// </summary>
        public readonly double? serverTimeAtScenarioStart;
        /// <summary>
        /// Measured in seconds.
        /// </summary>
        public readonly double serverTimeAtRetrieval;
        /// <summary>
        /// Measured in seconds.
        /// </summary>
        public readonly float localTimeAtRetrieval;
        
        /// <summary>
        /// The point at which server time wraps back to zero, used to bridge a wrap that falls
        /// between scenario start and retrieval.
        /// </summary>
        private const double SERVER_TIME_OVERFLOW_VALUE = 4.294967295E6;
        
        /// <summary>
        /// Measured in seconds.
        /// </summary>
        public double ElapsedTimeSinceScenarioStart
        {
            get
            {
                if (!serverTimeAtScenarioStart.HasValue)
                    return 0;
                
                // A retrieval time below the start time means the server clock wrapped. For
                // example, start 4294960 and retrieval 5 give 7.295 + 5 = 12.295 seconds; without
                // a wrap, start 100 and retrieval 160 give 60.
                if (serverTimeAtRetrieval < serverTimeAtScenarioStart.Value)
                {
                    double lastMomentBeforeOverflow = SERVER_TIME_OVERFLOW_VALUE - serverTimeAtScenarioStart.Value;
                    return lastMomentBeforeOverflow + serverTimeAtRetrieval;
                }
                
                return serverTimeAtRetrieval - serverTimeAtScenarioStart.Value;
            }
        }

        /// <summary>
        /// Measured in seconds.
        /// </summary>
        public float ElapsedTimeSinceRetrieval
        {
            // Uses Unity's scaled game time, so a change to timeScale also changes how fast this
            // value grows.
            get => UnityEngine.Time.time - localTimeAtRetrieval;
        }
        
        public SynchronizationInfo(double? serverTimeAtScenarioStart, double serverTimeAtRetrieval)
        {
            this.serverTimeAtScenarioStart = serverTimeAtScenarioStart;
            this.serverTimeAtRetrieval = serverTimeAtRetrieval;
            // The local time is taken at construction, so building the struct later than the
            // server reading makes ElapsedTimeSinceRetrieval too small.
            localTimeAtRetrieval = UnityEngine.Time.time;
        }
    }

    public abstract class RelationEvaluator
    {
        protected readonly List<InteractableInstance> _interactableInstances;

        public RelationEvaluator(List<InteractableInstance> interactableInstances)
        {
            // Only the list reference is stored, so instances added to or removed from the list
            // later are seen by the evaluator.
            _interactableInstances = interactableInstances;
        }

        public abstract void EvaluateConditionsForParameters(ICollection<ParameterInfo> parameters, RelationData[] relations);
        public abstract void EvaluateChangeCancelation(ChangeCancelationInfo change, RelationData[] relations);
    }
}
