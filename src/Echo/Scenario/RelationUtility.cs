/*
 * Compares scenario action data field by field, maps a position within one owner's relations to a
 * position in the full relation array, checks the JSON shape of a relation's conditions, and
 * evaluates those conditions against live interactable instances. Conditions are either a JObject
 * with a "conditional" operator and a "conditions" array, or a bare JArray treated as AND. The
 * layout check allows at most one level of nested groups. Evaluation reads the same tokens through
 * casts and null-forgiving access, so it relies on the shape the check accepts. It then resolves
 * each leaf to an interactable's parameter and compares its values.
 */
using System;
using System.Collections.Generic;
using Echo.Shared;
using Newtonsoft.Json.Linq;
using UnityEngine;

#nullable enable

namespace Echo.Scenario
{
    public static class RelationUtility
    {
        /// <summary>
        /// Two condition actions are equal only when every listed field matches, and the first
        /// mismatch returns false. End values are compared with JValueUtility.CompareValues using
        /// EQUALS rather than reference equality.
        /// </summary>
        public static bool AreConditionActionEqual(ConditionActionData lhs, ConditionActionData rhs)
        {
            if (lhs.interactableIdentifier != rhs.interactableIdentifier)
            {
                return false;
            }

            if (lhs.parameterTitle != rhs.parameterTitle)
            {
                return false;
            }

            if (lhs.progressType != rhs.progressType)
            {
                return false;
            }

            if (!lhs.delay.Equals(rhs.delay))
            {
                return false;
            }

            if (!lhs.speed.Equals(rhs.speed))
            {
                return false;
            }

            if (lhs.updatesDefaultBehaviour != rhs.updatesDefaultBehaviour)
            {
                return false;
            }

            if (!lhs.fallbackDuration.Equals(rhs.fallbackDuration))
            {
                return false;
            }

            if (!JValueUtility.CompareValues(lhs.newEndValue, rhs.newEndValue, ComparisonOperator.EQUALS))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Fallback actions compare only the duration and the end value, using the same EQUALS
        /// comparison for the end value as condition actions.
        /// </summary>
        public static bool AreFallbackActionEqual(FallbackActionData lhs, FallbackActionData rhs)
        {
            if (!lhs.duration.Equals(rhs.duration))
            {
                return false;
            }

            if (!JValueUtility.CompareValues(lhs.newEndValue, rhs.newEndValue, ComparisonOperator.EQUALS))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Finds where the n-th relation (zero-based) of the given owner sits in the whole array by
        /// counting matches until the count reaches indexInOwnerList + 1. Example: owners [A, B, A,
        /// A], indexInOwnerList 1 and owner A give a target of 2; matches fall at 0 and 2, so the
        /// result is 2. An index past the owner's count, or a negative one, never reaches the
        /// target and returns -1.
        /// </summary>
        public static int IndexInOwnerListToRelationIndex(this RelationData[] data, int indexInOwnerList, string ownerIdentifier)
        {
            var targetIndex = indexInOwnerList + 1;
            var foundCount = 0;

            for (var i = 0; i < data.Length; i++)
            {
                if (data[i].ownerIdentifier != ownerIdentifier)
                {
                    continue;
                }

                foundCount++;

                if (foundCount == targetIndex)
                {
                    return i;
                }
            }

            return -1;
        }

        /// <returns>True if the relation depends on any interactable in the scenario.</returns>
        public static bool ContainsAnyInteractableInConditions(this RelationData relation, InteractableData[] interactables)
        {
            // Stops at the first interactable whose identifier the relation's conditions mention.
            // An empty interactables array yields false.
            for (var i = 0; i < interactables.Length; i++)
            {
                if (ScenarioUtility.ContainsConditionForInteractable(relation, interactables[i].interactableIdentifier))
                {
                    return true;
                }
            }

            return false;
        }

        public static bool HasCorruptedConditionLayout(this RelationData relation)
        {
            // Dispatches on the runtime token type. An object is checked as an operator group and
            // a bare array as the top level at depth 0. Anything else, including null, counts as
            // corrupt.
            switch (relation.conditions)
            {
                case JObject conditionsObject:
                    return HasCorruptedConditionLayout(conditionsObject);
                case JArray conditionsArray:
                    return HasCorruptedConditionLayout(conditionsArray, 0);
                default:
                    return true;
            }
        }

        /// <returns>True if the relation condition layout is corrupt.</returns>
        public static bool HasCorruptedConditionLayout(this JObject conditionsObject)
        {
            // An object without the "conditional" key is reported as corrupt, because evaluation
            // reads that key to choose between AND and OR.
            if (!conditionsObject.ContainsKey("conditional"))
            {
                Debug.LogError("Condition layout is corrupted, it contains conditional key which is not supported.");
                return true;
            }

            // The group's "conditions" value must be an array; a missing key or any other token
            // type is corrupt.
            if (conditionsObject.TryGetValue("conditions", out var conditionsToken)
                && conditionsToken is JArray conditionsArray)
            {
                return HasCorruptedConditionLayout(conditionsArray, 0);
            }

            Debug.LogError("Condition layout is corrupted, it contains no 'conditions' key or the value is not an array.");
            return true;

        }

        /// <returns>True if the relation condition layout is corrupt.</returns>
        public static bool HasCorruptedConditionLayout(this JArray conditionsArray, int depth)
        {
            // An empty group at any depth is corrupt, so every group the evaluator reaches has at
            // least one entry.
            if (conditionsArray.Count == 0)
            {
                Debug.LogError("Condition layout is corrupted, it contains no conditions.");
                return true;
            }

            foreach (var token in conditionsArray)
            {
                // Every entry must be a JObject, matching the casts the evaluators apply to each
                // entry.
                if (token is not JObject conditionObject)
                {
                    Debug.LogError("Condition layout is corrupted, it contains a condition that is not an object.");
                    return true;
                }

                // An entry with its own "conditions" key is allowed only at depth 0. At depth 1
                // any such entry is rejected before recursion, so a group can nest inside the top
                // level but no deeper.
                if (conditionObject.TryGetValue("conditions", out var nestedConditionsToken)
                    && depth > 0)
                {
                    Debug.LogError("Condition layout is corrupted, it contains a condition with nested conditions which is not supported.");
                    return true;
                }

                // A null token means TryGetValue found no key and the entry is a leaf. A nested
                // array is checked at depth + 1, and a corrupt result stops the scan. A non-array
                // value is corrupt, and a valid nested array matches no case, so the loop moves
                // on.
                switch (nestedConditionsToken)
                {
                    case null:
                        continue;
                    case JArray nestedConditionsArray
                        when HasCorruptedConditionLayout(nestedConditionsArray, depth + 1):
                        return true;
                    case not JArray:
                        Debug.LogError($"Condition layout is corrupted, the 'conditions' key in a condition object does not contain an array at depth {depth}.");
                        return true;
                }
            }

            return false;
        }

        public static bool EvaluateCondition(RelationData relation, List<InteractableInstance> context)
        {
            // A null or non-container conditions token evaluates to false rather than throwing.
            switch (relation.conditions)
            {
                case JObject conditionsObject:
                    return EvaluateConditionsObject(conditionsObject, context);
                case JArray conditionsArray:
                    return EvaluateConditionArray(conditionsArray, context, ConditionalOperator.AND);
                default:
                    return false;
            }
        }

        private static bool EvaluateConditionsObject(JObject conditionsObject, List<InteractableInstance> context)
        {
            // Both keys are read with null-forgiving access and a direct cast, so a missing key or
            // a non-array value fails at runtime here instead of returning false.
            var conditionalOperator = ScenarioUtility.ToConditionalOperator(conditionsObject["conditional"]!.StringValue());
            var conditionsArray = (JArray)conditionsObject["conditions"]!;

            return EvaluateConditionArray(conditionsArray, context, conditionalOperator);
        }

        private static bool EvaluateConditionArray(JArray conditionsArray, List<InteractableInstance> context, ConditionalOperator conditionalOperator)
        {
            switch (conditionalOperator)
            {
                case ConditionalOperator.AND:
                    return EvaluateConditionalAnd(conditionsArray, context);
                case ConditionalOperator.OR:
                    return EvaluateConditionalOr(conditionsArray, context);
                default:
                    // Any operator other than AND or OR throws.
                    throw new ArgumentOutOfRangeException(nameof(conditionalOperator), conditionalOperator, null);
            }
        }

        private static bool EvaluateConditionalOr(JArray conditionsArray, List<InteractableInstance> context)
        {
            // Returns true at the first entry that holds, so an empty array yields false. Entries
            // with a "conditional" key are evaluated as nested groups with their own operator; all
            // others are parsed as leaf conditions.
            foreach (var conditionToken in conditionsArray)
            {
                var obj = (JObject)conditionToken;

                if (obj.TryGetValue("conditional", out var token))
                {
                    var operatorString = token.ToString();
                    var o = ScenarioUtility.ToConditionalOperator(operatorString);

                    if (EvaluateConditionArray((JArray)obj["conditions"]!, context, o))
                    {
                        return true;
                    }

                    continue;
                }

                var conditionContent = ConditionContent.FromJToken(obj);

                if (EvaluateConditionContent(conditionContent, context))
                {
                    return true;
                }
            }

            return false;
        }

        private static bool EvaluateConditionalAnd(JArray conditionsArray, List<InteractableInstance> context)
        {
            // Returns false at the first failing entry and true only if all pass, so an empty
            // array yields true. Example: [leaf true, OR group of (false, true)] evaluates to
            // true, then true, giving true.
            foreach (var conditionToken in conditionsArray)
            {
                var obj = (JObject)conditionToken;

                if (obj.TryGetValue("conditional", out var token))
                {
                    var operatorString = token.ToString();
                    var o = ScenarioUtility.ToConditionalOperator(operatorString);

                    var result = EvaluateConditionArray((JArray)obj["conditions"]!, context, o);

                    if (result)
                    {
                        continue;
                    }

                    return false;
                }

                var conditionContent = ConditionContent.FromJToken(obj);
                var conditionResult = EvaluateConditionContent(conditionContent, context);

                if (!conditionResult)
                {
                    return false;
                }
            }

            return true;
        }

        private static bool EvaluateConditionContent(ConditionContent conditionContent, List<InteractableInstance> context)
        {
            // A leaf whose interactable is absent from the context counts as false and logs a
            // warning. One missing instance therefore fails an AND group but leaves an OR group to
            // its other entries.
            var interactableComponent = InteractableUtility.FindInteractableInstance(context, conditionContent.interactableIdentifier);

            if (interactableComponent == null)
            {
                Debug.LogWarning($"Failed to find interactable component for: {conditionContent.interactableIdentifier} while evaluating condition.");
                return false;
            }

            return EvaluateConditionForInteractable(interactableComponent, conditionContent);
        }

        private static bool EvaluateConditionForInteractable(InteractableInstance component, ConditionContent conditionContent)
        {
            // A missing parameter likewise yields false with a warning.
            var parameterComponent = component.GetParameter(conditionContent.parameterTitle);

            if (parameterComponent == null)
            {
                Debug.LogWarning($"Failed to find parameter component for: {conditionContent.parameterTitle} while evaluating condition.");
                return false;
            }

            // The comparison receives both the value recorded after the last evaluation and the
            // current value, plus the leaf's expected value and the operator parsed from its
            // comparison string.
            var parameterValue = parameterComponent.GetCurrentJValue();
            var lastValueAfterEvaluation = parameterComponent.GetLastValueAfterEvaluation();

            var comparisonOperator = ScenarioUtility.ToComparisonOperator(conditionContent.comparison);
            var result = JValueUtility.CompareValues(lastValueAfterEvaluation, parameterValue, conditionContent.fieldValue, comparisonOperator);
            return result;
        }
    }
}
