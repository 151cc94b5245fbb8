using System;
using System.Collections.Generic;

using Echo.Scenario;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Echo.Create.UI
{
    /// <summary>
    /// Builds a <see cref="RelationData"/> for the given <see cref="NodeDataEntry"/>.
    /// </summary>
    public class CreateRelationBuilder
    {
        public bool HasChanges { get; private set; }
        
        private string _relationIdentifier;
        private string _interactableIdentifier;

        private JToken _conditions;
        private List<ConditionActionData> _actions;
        
        #region intialize
        
        public void Initialize(RelationData data)
        {
            _relationIdentifier = data.relationIdentifier;
            _interactableIdentifier = data.ownerIdentifier;
            
            _conditions = data.conditions;
            _actions = new List<ConditionActionData>(data.actions);
        }
        
        public void SetHasChanges(bool value)
        {
            HasChanges = value;
        }

        #endregion

        #region condition
        
        /// <summary>
        /// Add a new condition to the conditions array of the given relation.
        /// </summary>
        public void AddCondition(ConditionContent content)
        {
            switch (_conditions)
            {
                case JArray conditionsArray:
                    AddConditionToArray(conditionsArray, content);
                    break;
                case JObject conditionsObject:
                    AddConditionToObject(conditionsObject, content);
                    break;
            }
            
            SetHasChanges(true);
        }
        
        /// <summary>
        /// Add a new condition at the root level of the given conditions array.
        /// This should be used when there are no <see cref="ConditionalOperator"/> objects present at the root level.
        /// </summary>
        private void AddConditionToArray(JArray conditionsArray, ConditionContent content)
        {
            JToken newCondition = JToken.FromObject(content);
            conditionsArray.Add(newCondition);
        }
        
        /// <summary>
        /// Add a new condition at the root level of the given conditions array.
        /// This should be used when there are <see cref="ConditionalOperator"/> objects present at the root level.
        /// </summary>
        private void AddConditionToObject(JObject conditionsObject, ConditionContent content)
        {
            var conditionalString = conditionsObject["conditional"].ToString();
            var conditional = ScenarioUtility.ToConditionalOperator(conditionalString);
            
            switch (conditional)
            {
                case ConditionalOperator.AND:
                    AddConditionToAndObject(conditionsObject, content);
                    return;
                case ConditionalOperator.OR:
                    AddConditionToOrObject(conditionsObject, content);
                    return;
            }
        }

        /// <summary>
        /// Add the new conditions at the root level of the and-conditional the <see cref="JObject"/>.
        /// </summary>
        private void AddConditionToAndObject(JObject conditionsObject, ConditionContent content)
        {
            var conditionsArray = (JArray)conditionsObject["conditions"];
            AddConditionToArray(conditionsArray, content);
        }
        
        /// <summary>
        /// Add the new condition at the root level to the or-conditional the <see cref="JObject"/>, as denoted by <see cref="conditionsObject"/>.
        /// The <see cref="ConditionContent"/> will be added to the <see cref="JArray"/> and then we will insert a <see cref="ConditionalOperator.AND"/>
        /// operator before the new condition to ensure we can use the <see cref="ConditionContent"/> properly.
        /// </summary>
        private void AddConditionToOrObject(JObject conditionsObject, ConditionContent content)
        {
            var conditionsArray = (JArray)conditionsObject["conditions"];
            AddConditionToArray(conditionsArray, content);

            int indexToInsertAndOperator = conditionsArray.Count - 1;
            InsertConditionalAnd(conditionsObject, indexToInsertAndOperator);
        }
        
        /// <summary>
        /// Remove the given condition from the conditions array of the given relation.
        /// </summary>
        public void RemoveCondition(int conditionIndex)
        {
            switch (_conditions)
            {
                case JArray conditionsArray:
                    RemoveConditionFromArray(conditionsArray, conditionIndex);
                    break;
                case JObject conditionsObject:
                    RemoveConditionFromObject(conditionsObject, conditionIndex);
                    break;
            }
            
            SetHasChanges(true);
        }
        
        /// <summary>
        /// Remove the condition from the <see cref="JArray"/> conditions object.
        /// This should be used when there are no <see cref="ConditionalOperator"/> objects present at the root level.
        /// </summary>
        /// <param name="conditionsArray">The conditions array (from the relation data) that contains the condition to remove.</param>
        /// <param name="index">The index of the condition to remove.</param>
        private void RemoveConditionFromArray(JArray conditionsArray, int index)
        {
            conditionsArray.RemoveAt(index);
        }
        
        /// <summary>
        /// Remove the condition from the <see cref="JObject"/> conditions object.
        /// This should be used when there are <see cref="ConditionalOperator"/> objects present at the root level.
        /// </summary>
        private void RemoveConditionFromObject(JObject conditionsObject, int conditionIndex)
        {
            var rootLevelIndex = GetRootLevelIndex(conditionsObject, conditionIndex);
            var conditionsArray = (JArray)conditionsObject["conditions"];
            
            var targetConditionObject = (JObject)conditionsArray[rootLevelIndex];
            var containsConditional = targetConditionObject.ContainsKey("conditional");
            
            if (!containsConditional)
            {
                RemoveConditionFromArray(conditionsArray, rootLevelIndex);

                if (conditionsArray.Count == 1 && conditionsObject.TryGetValue("conditional", out var conditional))
                    EnsureCorrectConditionalOperatorForObjectWithSingleCondition(conditionsObject, conditional);

                return;
            }

            RemoveConditionFromConditionalObject(conditionsObject, conditionIndex, rootLevelIndex, conditionsArray, targetConditionObject);
        }

        /// <summary>
        /// Remove the given condition that lives within a conditional operator from the <see cref="JObject"/>.
        /// </summary>
        private void RemoveConditionFromConditionalObject(JObject conditionsObject, int conditionIndex, int rootLevelIndex, JArray conditionsArray, JObject targetConditionObject)
        {
            var innerConditionsArray = (JArray)targetConditionObject["conditions"];
            var indexInInnerConditionsArray = GetIndexInInnerConditionsArray(conditionsObject, conditionIndex);

            bool onlyTwoConditionsWithinRootConditional = innerConditionsArray.Count == 2;
            if (onlyTwoConditionsWithinRootConditional)
            {
                // remove conditional-object and insert remaining condition-object in it's place
                
                bool isFirstIndex = indexInInnerConditionsArray == 0;
                if (isFirstIndex && rootLevelIndex > 0)
                {
                    var remainingConditionObject = (JObject)innerConditionsArray[1];
                    var targetedInnerParentObject = (JObject)conditionsArray[rootLevelIndex - 1];
                    bool needsNewConditional = targetedInnerParentObject.ContainsKey("conditional");
                    
                    // case:
                    // Previous object in list is also a conditional
                    // we merge it with the previous object's conditions list
                    // and remove the target object from the list
                    // before starting setting new conditional
                    if (needsNewConditional)
                    {
                        var targetedInnerParentConditionsArray = (JArray)targetedInnerParentObject["conditions"];
                        targetedInnerParentConditionsArray.Add(remainingConditionObject);
                        
                        conditionsArray.RemoveAt(rootLevelIndex);
                    }
                    else
                    {
                        innerConditionsArray.RemoveAt(0);
                        innerConditionsArray.Insert(0, targetedInnerParentObject);
                        
                        conditionsArray.RemoveAt(rootLevelIndex - 1);
                    }
                }
                else // isLastIndex, or first index of the first root-level entry
                {
                    var remainingConditionObject = (JObject)innerConditionsArray[1 - indexInInnerConditionsArray];
                    
                    conditionsArray.RemoveAt(rootLevelIndex);
                    conditionsArray.Insert(rootLevelIndex, remainingConditionObject);
                }
            }
            else
            {
                innerConditionsArray.RemoveAt(indexInInnerConditionsArray);
            }
        }

        /// <summary>
        /// Update the conditional operator (AND or OR) between the given conditions.
        /// </summary>
        public void UpdateConditionalOperator(ConditionalOperator conditionalOperator, int conditionIndex)
        {
            switch (_conditions)
            {
                case JArray conditionsArray:
                    OnConditionOperatorUpdateOnConditionsArray(conditionsArray, conditionalOperator, conditionIndex);
                    break;
                case JObject conditionsObject:
                    OnConditionOperatorUpdateOnConditionsObject(conditionsObject, conditionalOperator, conditionIndex);
                    break;
            }
            
            SetHasChanges(true);
        }

        /// <summary>
        /// Update relations conditions' <see cref="ConditionalOperator"/> when the logic is built as a <see cref="JArray"/>.
        /// </summary>
        private void OnConditionOperatorUpdateOnConditionsArray(JArray conditionsArray, ConditionalOperator conditionalOperator, int conditionIndex)
        {
            bool containsTwoConditions = conditionsArray.Count == 2;
            bool insertingOperatorAtSecondIndex = conditionIndex == 1;
            
            if (containsTwoConditions && insertingOperatorAtSecondIndex)
            {
                _conditions = CreateConditionalObjectFromArray(conditionalOperator, conditionsArray);
                return;
            }
            
            _conditions = CreateConditionalObjectFromArray(ConditionalOperator.AND, conditionsArray);
            InsertConditionalOperator((JObject)_conditions, conditionalOperator, conditionIndex);
        }
        
        /// <summary>
        /// Update relations conditions' <see cref="ConditionalOperator"/> when the logic is built as a <see cref="JObject"/>.
        /// </summary>
        private void OnConditionOperatorUpdateOnConditionsObject(JObject conditionsObject, ConditionalOperator conditionalOperator, int conditionIndex)
        {
            var containsTwoConditions = GetTotalConditionCount(conditionsObject) == 2;
            var insertingOperatorAtSecondIndex = conditionIndex == 1;
            
            if (containsTwoConditions && insertingOperatorAtSecondIndex)
            {
                // since we are only ever inserting at root level, this update only impact the root level
                conditionsObject["conditional"] = ScenarioUtility.ToConditionalString(conditionalOperator);
                return;
            }
            
            InsertConditionalOperator(conditionsObject, conditionalOperator, conditionIndex);
        }
        
        /// <summary>
        /// Update the given condition in the conditions array for the given relation.
        /// </summary>
        public void UpdateCondition(ConditionContent content, int conditionIndex)
        {
            switch (_conditions)
            {
                case JArray conditionsArray:
                    UpdateConditionInArray(conditionsArray, content, conditionIndex);
                    break;
                case JObject conditionsObject:
                    UpdateConditionInObject(conditionsObject, content, conditionIndex);
                    break;
            }
            
            SetHasChanges(true);
        }
        
        /// <summary>
        /// Update a condition at the root level of the given conditions array.
        /// This should be used when there are no <see cref="ConditionalOperator"/> objects present at the root level.
        /// </summary>
        private void UpdateConditionInArray(JArray conditionsArray, ConditionContent content, int conditionIndex)
        {
            JToken updatedCondition = JToken.FromObject(content);
            conditionsArray[conditionIndex] = updatedCondition;
        }
        
        /// <summary>
        /// Update a condition at the root level of the given conditions array.
        /// This should be used when there are <see cref="ConditionalOperator"/> objects present at the root level.
        /// </summary>
        private void UpdateConditionInObject(JObject conditionsObject, ConditionContent content, int conditionIndex)
        {
            int rootLevelIndex = GetRootLevelIndex(conditionsObject, conditionIndex);
            JArray conditionsArray = (JArray)conditionsObject["conditions"];
            
            JObject targetConditionObject = (JObject)conditionsArray[rootLevelIndex];
            bool containsConditional = targetConditionObject.ContainsKey("conditional");

            if (containsConditional)
            {
                int indexInInnerConditionsArray = GetIndexInInnerConditionsArray(conditionsObject, conditionIndex);
                var innerConditionsArray = (JArray)targetConditionObject["conditions"];
                innerConditionsArray[indexInInnerConditionsArray] = JToken.FromObject(content);
            }
            else
                conditionsArray[rootLevelIndex] = JToken.FromObject(content);
        }
        
        #endregion
        
        #region actions

        /// <summary>
        /// Add the given action to the given relation.
        /// </summary>
        public void AddAction(ConditionActionData actionData)
        {
            _actions.Add(actionData);
            SetHasChanges(true);
        }
        
        /// <summary>
        /// Remove the action at the given index from the given relation.
        /// </summary>
        public void RemoveAction(int index)
        {
            _actions.RemoveAt(index);
            SetHasChanges(true);
        }

        /// <summary>
        /// Update the given action for the action at the given index.
        /// </summary>
        public void UpdateAction(ConditionActionData actionData, int index)
        {
            _actions[index] = actionData;
            SetHasChanges(true);
        }

        #endregion
        
        #region conditional operator

        private void InsertConditionalOperator(JObject conditionsObject, ConditionalOperator conditionalOperator, int conditionIndex)
        {
            switch (conditionalOperator)
            {
                case ConditionalOperator.AND:
                    InsertConditionalAnd(conditionsObject, conditionIndex);
                    return;
                case ConditionalOperator.OR:
                    InsertConditionalOr(conditionsObject, conditionIndex);
                    return;
            }
        }

        /// <summary>
        /// Insert a <see cref="ConditionalOperator.AND"/> operator before the given <paramref name="conditionIndex"/> index.
        /// </summary>
        /// <param name="conditionsObject">Conditions <see cref="JObject"/>.</param>
        /// <param name="conditionIndex">Index of the condition in the conditions array that we want to insert at.</param>
        private void InsertConditionalAnd(JObject conditionsObject, int conditionIndex)
        {
            var conditionsArray = (JArray)conditionsObject["conditions"];
            int rootLevelIndex = GetRootLevelIndex(conditionsObject, conditionIndex);

            var targetConditionObject = (JObject)conditionsArray[rootLevelIndex];
            var containsConditional = targetConditionObject.ContainsKey("conditional");

            if (containsConditional)
            {
                InsertConditionalAndIntoConditionalObject(
                    conditionsObject,
                    conditionIndex, 
                    conditionsArray, 
                    rootLevelIndex, 
                    targetConditionObject);
            }
            else
            {
                InsertConditionalAndIntoObject(
                    conditionsObject, 
                    conditionsArray, 
                    rootLevelIndex);
            }
        }

        /// <summary>
        /// Insert <see cref="ConditionalOperator.AND"/> operator before the given <paramref name="conditionIndex"/> index
        /// within the internal conditional operator.
        /// </summary>
        /// <param name="conditionsObject">Conditions <see cref="JObject"/>.</param>
        /// <param name="conditionIndex">Index of the condition in the conditions array that we want to insert at.</param>
        /// <param name="conditionsArray">Conditions <see cref="JArray"/>.</param>
        /// <param name="rootLevelIndex">Index of the condition in the conditions array that we want to insert at at the root level.</param>
        /// <param name="targetConditionObject">Targeted internal <see cref="ConditionalOperator"/> object living at the root level.</param>
        private void InsertConditionalAndIntoConditionalObject(
            JObject conditionsObject, int conditionIndex, 
            JArray conditionsArray, int rootLevelIndex, JObject targetConditionObject)
        {
            var innerConditionsArray = (JArray)targetConditionObject["conditions"];
            
            int indexInInnerConditionsArray = GetIndexInInnerConditionsArray(conditionsObject, conditionIndex);

            bool hasTwoConditionsWithinRootConditionalAlready = innerConditionsArray.Count == 2;
            if (hasTwoConditionsWithinRootConditionalAlready)
            {
                conditionsArray.RemoveAt(rootLevelIndex);

                int indexToInsertAt = rootLevelIndex;
                foreach(JObject condition in innerConditionsArray)
                {
                    conditionsArray.Insert(indexToInsertAt, condition);
                    indexToInsertAt++;
                }
            }
            else
            {
                bool insertingAtBeginingOfConjunction = indexInInnerConditionsArray == 1;
                if (insertingAtBeginingOfConjunction)
                {
                    var indexOfConditionToInsert = indexInInnerConditionsArray - 1;
                    var conditionToInsert = (JObject)innerConditionsArray[indexOfConditionToInsert];
                    
                    innerConditionsArray.RemoveAt(indexOfConditionToInsert);
                    conditionsArray.Insert(rootLevelIndex, conditionToInsert);
                }
                else
                {
                    bool isInsertingAtLastIndex = indexInInnerConditionsArray == innerConditionsArray.Count - 1;
                    if (isInsertingAtLastIndex)
                    {
                        var conditionToInsert = (JObject)innerConditionsArray[indexInInnerConditionsArray];
                        
                        innerConditionsArray.RemoveAt(indexInInnerConditionsArray);
                        conditionsArray.Insert(rootLevelIndex + 1, conditionToInsert);
                    }
                    else
                    {
                        // elements to append (beforeAndIndices)
                        {
                            int beginIndex = 0;
                            int endIndex = indexInInnerConditionsArray - 1;
                            
                            var jArray = new JArray();
                            for (int i = beginIndex; i <= endIndex; i++)
                            {
                                jArray.Add(innerConditionsArray[beginIndex]);
                                innerConditionsArray.RemoveAt(beginIndex);
                            }

                            JObject newConditionalObject = CreateConditionalObjectFromArray(
                                ConditionalOperator.OR,
                                jArray);
                            
                            conditionsArray.Insert(rootLevelIndex, newConditionalObject);
                        }
                        
                        // elements to append (afterAndIndices)
                        {
                            int beginIndex = 0;
                            int endIndex = beginIndex + (innerConditionsArray.Count - (beginIndex + 1));

                            var jArray = new JArray();
                            for (int i = beginIndex; i <= endIndex; i++)
                            {
                                jArray.Add(innerConditionsArray[beginIndex]);
                                innerConditionsArray.RemoveAt(beginIndex);
                            }
                            
                            JObject newConditionalObject = CreateConditionalObjectFromArray(
                                ConditionalOperator.OR, 
                                jArray);
                            
                            conditionsArray.Insert(rootLevelIndex + 1, newConditionalObject);
                        }
                        
                        conditionsArray.RemoveAt(rootLevelIndex + 2);
                    }
                }
            }
        }

        /// <summary>
        /// Insert a <see cref="ConditionalOperator.AND"/> operator before the given <paramref name="conditionIndex"/> index.
        /// We take the <see cref="JObject"/> that contains the given condition and wrap both that object and the condition at
        /// the <paramref name="conditionIndex"/> index in a new condition object called 'and'.
        /// </summary>
        /// <param name="conditionsObject">Conditions <see cref="JObject"/>.</param>
        /// <param name="conditionsArray">The conditions <see cref="JArray"/> that contains the given condition.</param>
        /// <param name="rootLevelIndex">Index of the condition in the conditions array that we want to insert at at the root level.</param>
        private void InsertConditionalAndIntoObject(
            JObject conditionsObject, JArray conditionsArray, int rootLevelIndex)
        {
            conditionsObject["conditional"] = ScenarioUtility.ToConditionalString(ConditionalOperator.AND);

            if (rootLevelIndex == 1)
            {
                int beginIndex = rootLevelIndex;
                int endIndex = beginIndex + (conditionsArray.Count - (beginIndex + 1));

                InsertRootConditionsIntoObject(beginIndex, endIndex);
                return;
            }

            if (rootLevelIndex == conditionsArray.Count - 1)
            {
                int beginIndex = 0;
                int endIndex = rootLevelIndex - 1;
                
                InsertRootConditionsIntoObject(beginIndex, endIndex);
                return;
            }

            {
                int beginIndex = 0;
                int endIndex = rootLevelIndex - 1;
                
                InsertRootConditionsIntoObject(beginIndex, endIndex);
            }

            {
                int beginIndex = 1;
                int endIndex = beginIndex + (conditionsArray.Count - (beginIndex + 1));

                InsertRootConditionsIntoObject(beginIndex, endIndex);
            }

            void InsertRootConditionsIntoObject(int beginIndex, int endIndex)
            {
                JArray jArray = new JArray();
                
                for (int i = beginIndex; i <= endIndex; i++)
                {
                    jArray.Add(conditionsArray[beginIndex]);
                    conditionsArray.RemoveAt(beginIndex);
                }
                
                JObject newConditionalObject = CreateConditionalObjectFromArray(ConditionalOperator.OR, jArray);
                conditionsArray.Insert(beginIndex, newConditionalObject);
            }
        }

        /// <summary>
        /// Insert an <see cref="ConditionalOperator.OR"/> operator before the given <paramref name="conditionIndex"/> index.
        /// </summary>
        /// <param name="conditionsObject">Conditions <see cref="JObject"/>.</param>
        /// <param name="conditionIndex">Index of the condition in the conditions array that we want to insert at.</param>
        private void InsertConditionalOr(JObject conditionsObject, int conditionIndex)
        {
            var conditionsArray = (JArray)conditionsObject["conditions"];
            int rootLevelIndex = GetRootLevelIndex(conditionsObject, conditionIndex);
            
            var targetConditionObject = (JObject)conditionsArray[rootLevelIndex];
            bool containsConditional = targetConditionObject.ContainsKey("conditional");
        
            if (containsConditional)
            {
                bool insertingFirstOrCondition = GetIndexInInnerConditionsArray(conditionsObject, conditionIndex) == 0;
                if (insertingFirstOrCondition)
                {
                    int objectIndexToInsertAt = rootLevelIndex - 1;
                    var objectToInsert = (JObject)conditionsArray[objectIndexToInsertAt];
                    
                    // remove to assure that no matter what we don't have duplicates
                    conditionsArray.RemoveAt(objectIndexToInsertAt);
                    
                    var targetedConditionalOperatorConditionsArray = ((JArray)targetConditionObject["conditions"]);
                    if (objectToInsert.ContainsKey("conditional"))
                    {
                        var conditionalObjectToInsertCondtionsArray = ((JArray)objectToInsert["conditions"]);
                        int count = conditionalObjectToInsertCondtionsArray.Count;
                        for (int i = count - 1; i >= 0 ; i--)
                        {
                            var subObject = (JObject)conditionalObjectToInsertCondtionsArray[i];
                            targetedConditionalOperatorConditionsArray.Insert(0, subObject);
                        }
                    }
                    else
                        targetedConditionalOperatorConditionsArray.Insert(0, objectToInsert);
                }
                else
                {
                    targetConditionObject["conditional"] = ScenarioUtility.ToConditionalString(ConditionalOperator.OR);
                }
            }
            else
            {
                int indexToInsert = rootLevelIndex - 1;
                
                {
                    var potentialPreviousConditionObject = (JObject)conditionsArray[indexToInsert];
                    bool isPreviousObjectConditional = potentialPreviousConditionObject.ContainsKey("conditional");
                    if (isPreviousObjectConditional)
                    {
                        var conditionCondtionsArray = (JArray)potentialPreviousConditionObject["conditions"];
                        
                        conditionCondtionsArray.Add(targetConditionObject);
                        conditionsArray.RemoveAt(rootLevelIndex);
                    }
                    else
                    {
                        conditionsArray.RemoveAt(indexToInsert);
                        conditionsArray.RemoveAt(indexToInsert);
                        
                        {
                            JArray jArray = new JArray
                            {
                                potentialPreviousConditionObject,
                                targetConditionObject
                            };
                            
                            JObject newOrConditionObject = CreateConditionalObjectFromArray(ConditionalOperator.OR, jArray);
                            
                            conditionsArray.Insert(indexToInsert, newOrConditionObject);
                        }
                    }
                }
            }

            PruneConditionHierarchyIfNecessary(conditionsArray);
        }

        /// <summary>
        /// Prune condition hierarchy to assure that no longer unused condition objects are being carried between operations.
        /// </summary>
        /// <param name="conditionsArray">Conditions array we want to check for when we want to prune our condition hierarchy.</param>
        private void PruneConditionHierarchyIfNecessary(JArray conditionsArray)
        {
            bool isInvalidHierarchyCaseWithArrayOnlyContainingORConditionObject = conditionsArray.Count == 1;
            if (!isInvalidHierarchyCaseWithArrayOnlyContainingORConditionObject)
                return;
            
            var rootConditionObject = (JObject)conditionsArray[0];
            _conditions = rootConditionObject;
            
            bool rootConditionObjectIsORConditionObject = ScenarioUtility.ToConditionalOperator(rootConditionObject["conditional"].ToString()) ==
                                                          ConditionalOperator.OR;
            if (!rootConditionObjectIsORConditionObject)
                return;
            
            // basically we want to check if it assures that we are not handling the root condition object,
            // but it's children
            
            var conditionsArrayOfRootObject = (JArray)rootConditionObject["conditions"];
            
            var firstConditionObjectWithinRoot = (JObject)conditionsArrayOfRootObject[0];
            bool hasConditionalOperator = firstConditionObjectWithinRoot.TryGetValue("conditional", out var conditional);
            if (!hasConditionalOperator)
                return;
            
            bool isORConditional = ScenarioUtility.ToConditionalOperator(conditional.ToString()) == ConditionalOperator.OR;
            if (!isORConditional)
                return;

            var conditionsArray2 = (JArray)firstConditionObjectWithinRoot["conditions"];
            conditionsArrayOfRootObject.RemoveAt(0);
            
            int count = conditionsArray2.Count;
            for (int i = count - 1; i >= 0; i--)
            {
                conditionsArrayOfRootObject.Insert(0, conditionsArray2[i]);
            }
        }

        /// <summary>
        /// When there are only one condition object contained within a conditions object, it's important to assure that
        /// the operator between our conditions is in fact an <see cref="ConditionalOperator.AND"/>.
        /// </summary>
        /// <param name="conditionsObject">Conditions <see cref="JObject"/>that we are using to ensure it contains the correct operator.</param>
        /// <param name="conditional">Conditional <see cref="JProperty"/> which we will use to compare it to the <see cref="ConditionalOperator"/>.</param>
        private static void EnsureCorrectConditionalOperatorForObjectWithSingleCondition(JObject conditionsObject, JToken conditional)
        {
            var currentConditionalOperator = ScenarioUtility.ToConditionalOperator(conditional.ToString());
            var correctConditionalOperator = ConditionalOperator.AND;

            bool operatorIsCorrect = currentConditionalOperator == correctConditionalOperator;
            if (operatorIsCorrect)
                return;


            // we can do it in-place instead of creating a new object
            conditionsObject["conditional"] = ScenarioUtility.ToConditionalString(correctConditionalOperator);
        }

        /// <summary>
        /// Create a new <see cref="JObject"/> using the given <see cref="ConditionalOperator"/> and <see cref="JArray"/>.
        /// This structure is commenly used when you want to store conditions with lets say an OR-operator between.
        /// </summary>
        private static JObject CreateConditionalObjectFromArray(ConditionalOperator conditionalOperator, JArray conditionsArray)
        {
            return new JObject
            {
                { "conditional", ScenarioUtility.ToConditionalString(conditionalOperator) },
                { "conditions", conditionsArray }
            };
        }

        /// <summary>
        /// Get the total amount of conditions contained within the given <paramref name="conditionsObject"/>.
        /// </summary>
        private static int GetTotalConditionCount(JObject conditionsObject)
        {
            int totalCount = 0;
            
            var conditionsArray = (JArray)conditionsObject["conditions"];
            foreach(var condition in conditionsArray)
            {
                var conditionObject = (JObject)condition;
                bool containsInnerConditions = conditionObject.TryGetValue("conditions", out var innerConditions);
                if(containsInnerConditions)
                {
                    var innerConditionsArray = (JArray)innerConditions;
                    totalCount += innerConditionsArray.Count;
                }
                else
                    totalCount += 1;
            }
            
            return totalCount;
        }

        /// <summary>
        /// Get the root level index of the given condition. If the condition is within a condition object, the root level
        /// index will be the index of the condition object.
        /// </summary>
        private static int GetRootLevelIndex(JObject conditionsObject, int conditionIndex)
        {
            int indexOnRootLevel = 0;
            int total = 0;
            
            var conditionsArray = (JArray)conditionsObject["conditions"];
            foreach(var condition in conditionsArray)
            {
                var conditionObject = (JObject)condition;
                bool containsInnerConditions = conditionObject.TryGetValue("conditions", out var innerConditions);
                if(containsInnerConditions)
                {
                    var innerConditionsArray = (JArray)innerConditions;
                    if (conditionIndex < total + innerConditionsArray.Count)
                        return indexOnRootLevel;
                    
                    total += innerConditionsArray.Count;
                }
                else
                {
                    if (conditionIndex == total)
                        return indexOnRootLevel;

                    total += 1;
                }
                
                indexOnRootLevel += 1;
            }
            
            return -1;
        }

        /// <summary>
        /// Get the index of the given <paramref name="conditionIndex"/> in the given <paramref name="conditionsObject"/>.
        /// </summary>
        /// <param name="conditionsObject">Conditions object as a <see cref="JObject"/> containing the condition at the given index.</param>
        /// <param name="conditionIndex">Index of the condition we want to get the index for in the conditions array.</param>
        /// <returns>Returns 0 if <paramref name="conditionIndex"/> is not considered contained within a <see cref="ConditionalOperator"/> object.</returns>
        private static int GetIndexInInnerConditionsArray(JObject conditionsObject, int conditionIndex)
        {
            int total = 0;
            
            var conditionsArray = (JArray)conditionsObject["conditions"];
            foreach(var condition in conditionsArray)
            {
                var conditionObject = (JObject)condition;
                bool containsInnerConditions = conditionObject.TryGetValue("conditions", out var innerConditions);
                if(containsInnerConditions)
                {
                    var innerConditionsArray = (JArray)innerConditions;
                    if (conditionIndex < total + innerConditionsArray.Count)
                        return conditionIndex - total;
                    
                    total += innerConditionsArray.Count;
                }
                else
                {
                    if (conditionIndex == total)
                        return 0;

                    total += 1;
                }
            }
            
            return -1;
        }

        #endregion
        
        /// <summary>
        /// Build the <see cref="RelationData"/> from the gathered data.
        /// </summary>
        public RelationData Build()
        {
            return new RelationData()
            {
                relationIdentifier = _relationIdentifier,
                ownerIdentifier = _interactableIdentifier, 
                conditions = _conditions,
                actions = _actions
            };
        }
    }
}
