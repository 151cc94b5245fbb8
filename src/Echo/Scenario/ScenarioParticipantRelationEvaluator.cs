/*
 * Evaluates relations on the participant side, with the same evaluate, trigger, reset and clear
 * sequence and instance-held true/false lists as the operator evaluator. Unlike the operator side,
 * it never withholds a relation because of a control signal. Every action of a true relation that
 * mentions the given parameters goes through OnUserConditionTrigger, owned by the actor number
 * fixed at construction. Cancelation takes the relations picked for the changed parameter and
 * cancels pending updates for those that permit it.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Echo.Scenario
{
    public class ScenarioParticipantRelationEvaluator : RelationEvaluator
    {
        private readonly List<RelationData> _relationsThatAreTrue = new();
        private readonly List<RelationData> _relationsThatAreFalse = new();
        
        /// <summary>
        /// Stamped on every action context this evaluator creates and fixed for the evaluator's
        /// lifetime.
        /// </summary>
        private readonly int _ownerActorNumber;
        
        public ScenarioParticipantRelationEvaluator(List<InteractableInstance> interactableInstances, int ownerActorNumber)
            : base(interactableInstances)
        {
            _ownerActorNumber = ownerActorNumber;
        }
        
        public override void EvaluateConditionsForParameters(ICollection<ParameterInfo> parameters, RelationData[] relations)
        {
            if (relations.Length == 0)
                return;

            EvaluateConditions(relations);
            TriggerConditionActionData(parameters);
            // Resetting after triggering means a parameter targeted by both a true and a false
            // relation gets the reset call last.
            ResetParametersThatWouldBeChanged(parameters);
            
            _relationsThatAreTrue.Clear();
            _relationsThatAreFalse.Clear();
        }
        
        public override void EvaluateChangeCancelation(ChangeCancelationInfo change, RelationData[] relations)
        {
            if (relations.Length == 0)
                return;
			
            List<RelationData> evaluatedRelations = new();
				
            ParameterInfo changedParameter = new ParameterInfo(change);
            // Only relations picked for the changed parameter are considered. Each action's
            // interactable is looked up, and a missing one is logged without stopping the others.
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
                // All relations are classified, not only those touching the parameters; the later
                // steps apply the parameter filter.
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

                for (int j = 0; j < relation.actions.Count; j++)
                {
                    ConditionActionData action = relation.actions[j];
                    
                    if (!InteractableUtility.GetInteractableInstanceUsingData(action, _interactableInstances, out InteractableInstance active))
                    {
                        Debug.LogWarning($"[Scenario] Could not find interactable instance with identifier {action.interactableIdentifier}. Make sure the interactable is in the scenario.");
                        continue;
                    }
                    
                    // Recomputed for each action although it depends only on the relation. It
                    // decides isUserAction, never whether the action fires.
                    bool containsControlSignal = ControlSignal.ContainsControlSignal(relation);
                    ActionLoadContext actionLoadContext = new ActionLoadContext
                    {
                        isUserAction = containsControlSignal,
                        ownerActorNumber = _ownerActorNumber
                    };

                    // A relation with a control signal still fires here, as a user action, where
                    // the operator evaluator with participants present would skip it.
                    active.OnUserConditionTrigger(action, actionLoadContext);
                }
            }
        }
        
        private void ResetParametersThatWouldBeChanged(ICollection<ParameterInfo> parameters)
        {
            // Duplicates are kept, so a parameter targeted by two matching false relations is
            // reset twice.
            List<ParameterInfo> actionParameters = new List<ParameterInfo>();
            
            // record all parameters that would be changed by relations that are false
            for (int i = 0; i < _relationsThatAreFalse.Count; i++)
            {
                RelationData relation = _relationsThatAreFalse[i];

                // A false relation whose conditions do not mention the given parameters resets
                // nothing.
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

                // The lookup uses the interactable identifier only; the parameter title then
                // selects what is reset.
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
