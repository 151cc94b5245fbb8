/*
 * Applies scenario relations on the operator side. For a set of changed parameters, every relation
 * is first sorted into a true or false list by its condition. True relations whose conditions
 * mention those parameters fire their actions, and matching false relations reset the parameters
 * their actions target to default. Both lists are instance state, filled and cleared within each
 * call, so the order is evaluate, trigger, reset, clear. Whether an action fires, and with what
 * context, depends on control signals in the relation and on whether the scenario was loaded
 * without participants or by explore.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Echo.Scenario
{
    public class ScenarioOperatorRelationEvaluator : RelationEvaluator
    {
        /// <summary>
        /// Decides whether relations with control signals may fire here and which trigger method is
        /// called.
        /// </summary>
        private readonly ScenarioLoadContext _loadContext;
        
        /// <summary>
        /// Scratch lists written by EvaluateConditions and read by the trigger and reset steps.
        /// They are cleared at the end of each evaluation unless an exception escapes first.
        /// </summary>
        private readonly List<RelationData> _relationsThatAreTrue = new();
        private readonly List<RelationData> _relationsThatAreFalse = new();
        
        public ScenarioOperatorRelationEvaluator(ScenarioLoadContext loadContext, List<InteractableInstance> interactableInstances)
            : base(interactableInstances)
        {
            _loadContext = loadContext;
        }

        public override void EvaluateConditionsForParameters(ICollection<ParameterInfo> parameters, RelationData[] relations)
        {
            // With no relations there is nothing to sort, and the lists are left untouched.
            if (relations.Length == 0)
                return;

            EvaluateConditions(relations);
            TriggerConditionActionData(parameters);
            // Resets run after triggers, so a parameter targeted by both a true and a false
            // relation receives its reset last.
            ResetParametersThatWouldBeChanged(parameters);
            
            _relationsThatAreTrue.Clear();
            _relationsThatAreFalse.Clear();
        }
        
        /// <summary>
        /// Identical to <see cref="EvaluateConditionsForParameters(ICollection{ParameterInfo}, RelationData[])"/>, but checks <paramref name="change"/>
        /// instead of previous parameter value.
        /// This method should only be called if the <see cref="ScenarioLoadContext"/> is "loaded locally".
        /// </summary>
        public void EvaluateConditionsForChange(ChangeInfo change, RelationData[] relations)
        {
            // The change itself is wrapped as the only parameter, so only relations conditioned on
            // the changed parameter act. This method has no early return for an empty array, but
            // with no relations its loops do nothing.
            ParameterInfo changedParameter = new ParameterInfo(change);
            ICollection<ParameterInfo> parameters = new List<ParameterInfo> { changedParameter };

            EvaluateConditions(relations);
            // Every triggered action receives the change's owner instead of actor 1.
            TriggerConditionActionData(parameters, change.ownerActorNumber);
            ResetParametersThatWouldBeChanged(parameters);
            
            _relationsThatAreTrue.Clear();
            _relationsThatAreFalse.Clear();
        }

        public override void EvaluateChangeCancelation(ChangeCancelationInfo change, RelationData[] relations)
        {
            if (relations.Length == 0)
                return;
			
            // Built for each call and kept separate from the true/false lists.
            List<RelationData> evaluatedRelations = new();
				
            ParameterInfo changedParameter = new ParameterInfo(change);
            // Fills evaluatedRelations with the relations picked for the changed parameter; only
            // those are checked for cancelation.
            ScenarioUtility.AddRelationsToEvaluate(relations, changedParameter, evaluatedRelations);

            foreach (RelationData relation in evaluatedRelations)
            {
                if (ScenarioUtility.CanCancelActionInRelation(relation, change))
                {
                    foreach (ConditionActionData action in relation.actions)
                    {
                        if (!InteractableUtility.GetInteractableInstanceUsingData(action, _interactableInstances, out InteractableInstance active))
                        {
                            Debug.LogWarning($"[Scenario] Could not find interactable instance with identifier {action.interactableIdentifier}. Make sure the interactable is in the scenario.");
                            continue;
                        }
					
                        // Cancels the pending update for each action of a relation that permits
                        // cancelation. An action whose interactable is missing is logged and
                        // skipped, and the remaining actions still run.
                        active.CancelParameterValueUpdate(action);
                    }
                }
            }
        }

        private void EvaluateConditions(RelationData[] relations)
        {
            // store relation to _relationsThatAreTrue or _relationsThatAreFalse
            foreach (RelationData relation in relations)
            {
                // Every relation is evaluated regardless of the parameters; the parameter filter
                // is applied later by the trigger and reset steps.
                if (RelationUtility.EvaluateCondition(relation, _interactableInstances))
                {
                    _relationsThatAreTrue.Add(relation);
                }
                else
                {
                    _relationsThatAreFalse.Add(relation);
                }
            }
        }

        private void TriggerConditionActionData(ICollection<ParameterInfo> parameters)
        {
            for (int i = 0; i < _relationsThatAreTrue.Count; i++)
            {
                RelationData relation = _relationsThatAreTrue[i];

                if (!ScenarioUtility.ContainsConditionForParameters(relation, parameters))
                    continue;
                
                bool containsControlSignal = ControlSignal.ContainsControlSignal(relation);
                // Explore loads are treated the same as loads without participants.
                bool isLoadedWithoutParticipants = _loadContext.IsLoadedWithoutParticipants || _loadContext.IsLoadedByExplore;

                // A relation without a control signal fires its actions in either mode. A relation
                // with a control signal fires only when loaded without participants or by explore.
                // With participants present, a relation with a control signal is skipped entirely.
                if (!containsControlSignal || isLoadedWithoutParticipants)
                {
                    foreach (ConditionActionData action in relation.actions)
                    {
                        if (!InteractableUtility.GetInteractableInstanceUsingData(action, _interactableInstances, out InteractableInstance active))
                        {
                            Debug.LogWarning($"[Scenario] Could not find interactable instance with identifier {action.interactableIdentifier}. Make sure the interactable is in the scenario.");
                            continue;
                        }
                        
                        // Without participants, actions go through OnUserConditionTrigger and are
                        // marked as user actions only when the relation has a control signal. With
                        // participants, they go through OnConditionTrigger as scenario actions.
                        // Both use actor 1 in this overload.
                        if (isLoadedWithoutParticipants)
                        {
                            ActionLoadContext actionLoadContext = new ActionLoadContext
                            {
                                isUserAction = containsControlSignal,
                                ownerActorNumber = 1
                            };
                            active.OnUserConditionTrigger(action, actionLoadContext);
                        }
                        else
                        {
                            ActionLoadContext actionLoadContext = ActionLoadContext.ScenarioAction(ownerActorNumber: 1);
                            active.OnConditionTrigger(action, actionLoadContext);
                        }
                    }
                }
            }
        }
        
        /// <summary>
        /// Makes the same decision as the overload above, but the given owner replaces actor 1 in
        /// both contexts.
        /// </summary>
        private void TriggerConditionActionData(ICollection<ParameterInfo> parameters, int ownerActorNumber)
        {
            for (int i = 0; i < _relationsThatAreTrue.Count; i++)
            {
                RelationData relation = _relationsThatAreTrue[i];

                if (!ScenarioUtility.ContainsConditionForParameters(relation, parameters))
                    continue;
                
                bool containsControlSignal = ControlSignal.ContainsControlSignal(relation);
                bool isLoadedWithoutParticipants = _loadContext.IsLoadedWithoutParticipants || _loadContext.IsLoadedByExplore;

                if (!containsControlSignal || isLoadedWithoutParticipants)
                {
                    foreach (ConditionActionData action in relation.actions)
                    {
                        if (!InteractableUtility.GetInteractableInstanceUsingData(action, _interactableInstances, out InteractableInstance active))
                        {
                            Debug.LogWarning($"[Scenario] Could not find interactable instance with identifier {action.interactableIdentifier}. Make sure the interactable is in the scenario.");
                            continue;
                        }
                        
                        if (isLoadedWithoutParticipants)
                        {
                            ActionLoadContext actionLoadContext = new ActionLoadContext
                            {
                                isUserAction = containsControlSignal,
                                ownerActorNumber = ownerActorNumber
                            };
                            active.OnUserConditionTrigger(action, actionLoadContext);
                        }
                        else
                        {
                            ActionLoadContext actionLoadContext = ActionLoadContext.ScenarioAction(ownerActorNumber: ownerActorNumber);
                            active.OnConditionTrigger(action, actionLoadContext);
                        }
                    }
                }
            }
        }

        private void ResetParametersThatWouldBeChanged(ICollection<ParameterInfo> parameters)
        {
            // The list is not deduplicated, so a parameter targeted by two matching false
            // relations is added twice and reset twice.
            List<ParameterInfo> actionParameters = new List<ParameterInfo>(); 
            
            // record all parameters that would be changed by relations that are false
            for (int i = 0; i < _relationsThatAreFalse.Count; i++)
            {
                RelationData relation = _relationsThatAreFalse[i];

                // Only false relations conditioned on the given parameters reset anything; a false
                // relation about other parameters leaves its targets alone.
                if (!ScenarioUtility.ContainsConditionForParameters(relation, parameters))
                    continue;

                for (int j = 0; j < relation.actions.Count; j++)
                {
                    actionParameters.Add(new ParameterInfo(relation.actions[j]));
                }
            }
                
            for (int i = 0; i < actionParameters.Count; i++)
            {
                ParameterInfo parameter = actionParameters[i];

                // Looks up by interactable identifier only. A missing interactable is logged, and
                // the remaining parameters are still reset.
                InteractableInstance active = InteractableUtility.FindInteractableInstance(_interactableInstances, parameter.interactableIdentifier);
                if (active == null)
                {
                    Debug.LogWarning($"[Scenario] Could not find interactable instance with identifier {parameter.interactableIdentifier}. Make sure the interactable is in the scenario.");
                    continue;
                }
                    
                active.ResetParameterToDefaultValue(parameter.parameterTitle);
            }
        }
    }
}
