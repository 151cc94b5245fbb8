/*
 * Extension and helper methods over scenario data. They convert operator strings to enums and
 * back, classify progress types, turn condition actions into absolute end values and durations,
 * and search a relation's condition tree. A relation's conditions are either a JObject holding a
 * "conditions" array or that array itself. Each element is either a group, marked by a
 * "conditional" key and holding its own "conditions" array, or a leaf condition. The searches walk
 * this tree depth-first and return on the first match.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Echo.Shared;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Echo.Scenario
{
	public static class ScenarioUtility
	{
		/// <summary>
		/// Titles are returned in interactable order, and duplicates are kept.
		/// </summary>
		public static string[] GetInteractableNames(this ScenarioData scenario)
		{
			var result = new List<string>();
			var interactables = scenario.scenarioContent.interactables;
			for(int i = 0; i < interactables.Count; i++)
			{
				result.Add(interactables[i].interactableContent.title);
			}
			return result.ToArray();
		}
		
		/// <summary>
		/// Matching is exact and case-sensitive, so "AND" throws just as an unknown word does.
		/// </summary>
		public static ConditionalOperator ToConditionalOperator(this string value)
		{
			return value switch
			{
				"and" => ConditionalOperator.AND,
				"or" => ConditionalOperator.OR,
				_ => throw new ArgumentException($"Invalid conditional operator: {value}")
			};
		}

		/// <summary>
		/// Inverse of ToConditionalOperator, so the two round-trip.
		/// </summary>
		public static string ToConditionalString(this ConditionalOperator conditionalOperator)
		{
			return conditionalOperator switch
			{
				ConditionalOperator.AND => "and",
				ConditionalOperator.OR => "or",
				_ => throw new ArgumentOutOfRangeException(nameof(conditionalOperator), conditionalOperator, null)
			};
		}
		
		/// <summary>
		/// Unknown or differently cased strings throw FormatException. Each string here is the
		/// lowercased enum name, matching ToComparisonString.
		/// </summary>
		public static ComparisonOperator ToComparisonOperator(this string value)
		{
			return value switch
			{
				"equals" => ComparisonOperator.EQUALS,
				"not_equals" => ComparisonOperator.NOT_EQUALS,
				"greater_than" => ComparisonOperator.GREATER_THAN,
				"less_than" => ComparisonOperator.LESS_THAN,
				"greater_than_or_equal_to" => ComparisonOperator.GREATER_THAN_OR_EQUAL_TO,
				"less_than_or_equal_to" => ComparisonOperator.LESS_THAN_OR_EQUAL_TO,
				_ => throw new FormatException($"Invalid operator string format for: {value}")
			};
		}

		public static string ToComparisonString(this ComparisonOperator comparisonOperator)
		{
			return comparisonOperator switch
			{
				ComparisonOperator.EQUALS => "equals",
				ComparisonOperator.NOT_EQUALS => "not_equals",
				ComparisonOperator.GREATER_THAN => "greater_than",
				ComparisonOperator.LESS_THAN => "less_than",
				ComparisonOperator.GREATER_THAN_OR_EQUAL_TO => "greater_than_or_equal_to",
				ComparisonOperator.LESS_THAN_OR_EQUAL_TO => "less_than_or_equal_to",
				_ => throw new ArgumentOutOfRangeException(nameof(comparisonOperator), comparisonOperator, null),
			};
		}
		
		/// <summary>
		/// True for the three with-speed types: ending, increasing and decreasing.
		/// </summary>
		public static bool IsSpeedBasedProgress(this ParameterProgressType progressType)
		{
			return progressType == ParameterProgressType.ENDING_VALUE_WITH_SPEED
				|| progressType == ParameterProgressType.INCREASING_VALUE_WITH_SPEED
				|| progressType == ParameterProgressType.DECREASING_VALUE_WITH_SPEED;
		}
		
		/// <summary>
		/// A subset of IsSpeedBasedProgress that leaves out the ending-value type.
		/// </summary>
		public static bool IsIncreaseOrDecreaseBasedProgress(this ParameterProgressType progressType)
		{
			return progressType == ParameterProgressType.INCREASING_VALUE_WITH_SPEED
				|| progressType == ParameterProgressType.DECREASING_VALUE_WITH_SPEED;
		}

		/// <summary>
		/// Turns a relative amount into an absolute end value. With current 10 and amount 3,
		/// increasing gives 13 and decreasing gives 7. Other progress types leave newEndValue
		/// unchanged. progressType is an int, which is why the enum cases are cast.
		/// </summary>
		public static void BaseEndValueOnIncreaseOrDecrease(JValue currentValue, ref ConditionActionData action)
		{
			switch (action.progressType)
			{
				case (int)ParameterProgressType.INCREASING_VALUE_WITH_SPEED:
					action.newEndValue = new JValue(currentValue).Add(action.newEndValue);
					break;
				case (int)ParameterProgressType.DECREASING_VALUE_WITH_SPEED:
					action.newEndValue = new JValue(currentValue).Subtract(action.newEndValue);
					break;
			}
		}

		/// <summary>
		/// Uses newEndValue as an absolute target, so for increase or decrease types it must run
		/// after BaseEndValueOnIncreaseOrDecrease. For example, current 10, end 13 and speed 2 give
		/// a duration of 1.5. For non-float values the duration is left unchanged.
		/// </summary>
		public static void BaseActionDurationOnSpeed(JValue currentValue, ref ConditionActionData action)
		{
			if (currentValue.Type == JTokenType.Float)
			{
				var currentFloat = currentValue.FloatValue();
				var newFloat = action.newEndValue.FloatValue();
				action.duration = Mathf.Abs(newFloat - currentFloat) / action.speed;
			}
		}

		/// <summary>
		/// Each operator name in the switches above lowercases to the string ToComparisonOperator
		/// accepts; for example, NOT_EQUALS becomes "not_equals".
		/// </summary>
		public static string[] GetComparisonOperatorNames()
		{
			return Enum.GetNames(typeof(ComparisonOperator))
				.Select(name => name.ToLower(CultureInfo.InvariantCulture))
				.ToArray();
		}
		
		/// <summary>
		/// Appends to the list without clearing it. A relation is added at most once per call,
		/// since the search stops at its first matching leaf.
		/// </summary>
		public static void AddRelationsToEvaluate(RelationData[] allRelations, ParameterInfo parameterInfo, List<RelationData> relationsToEvaluate)
		{
			foreach (var relation in allRelations)
			{
				if (ContainsConditionForParameter(relation, parameterInfo))
				{
					relationsToEvaluate.Add(relation);
				}
			}
		}

		/// <summary>
		/// True when some leaf condition names the same interactable and parameter title and its
		/// field value compares EQUALS to the given one. Any other conditions shape gives false.
		/// </summary>
		public static bool CanCancelActionInRelation(RelationData relation, ChangeCancelationInfo info)
		{
			switch (relation.conditions)
			{
				case JObject conditionsObject: return ContainsValueInConditions(conditionsObject, info);
				case JArray conditionsArray: return ContainsValueInConditions(conditionsArray, info);
				default: return false;
			}
		}
		
		private static bool ContainsValueInConditions(JObject conditionsObject, ChangeCancelationInfo info)
		{
			// The object form is expected to hold its leaves and groups under a "conditions"
			// array.
			return ContainsValueInConditions((JArray)conditionsObject["conditions"], info);
		}
		
		private static bool ContainsValueInConditions(JArray conditionsArray, ChangeCancelationInfo info)
		{
			// Each element is cast to JObject. A group is searched recursively, and if it has no
			// match the loop moves on to its siblings.
			foreach (JObject nextCondition in conditionsArray)
			{
				if (nextCondition.ContainsKey("conditional"))
				{
					if (ContainsValueInConditions((JArray)nextCondition["conditions"], info))
					{
						return true;
					}
					continue;
				}

				var condition = ConditionContent.FromJToken(nextCondition);
				if (condition.interactableIdentifier == info.interactableIdentifier
					&& condition.parameterTitle == info.parameterTitle
					&& JValueUtility.CompareValues(condition.fieldValue, info.fieldValue, ComparisonOperator.EQUALS))
				{
					return true;
				}
			}

			return false;
		}

        /// <summary>
        /// True when any leaf condition equals any of the given parameters; an empty collection
        /// gives false.
        /// </summary>
        public static bool ContainsConditionForParameters(RelationData relation, ICollection<ParameterInfo> parameters)
        {
            switch (relation.conditions)
            {
                case JObject conditionsObject: return ContainsConditionForParameters(conditionsObject, parameters);
                case JArray conditionsArray: return ContainsConditionForParameters(conditionsArray, parameters);
                default: return false;
            }
        }

        private static bool ContainsConditionForParameters(JArray conditionsArray, ICollection<ParameterInfo> parameters)
        {
            foreach (JObject nextCondition in conditionsArray)
            {
                if (nextCondition.ContainsKey("conditional"))
                {
                    if (ContainsConditionForParameters((JArray)nextCondition["conditions"], parameters))
                    {
                        return true;
                    }

                    continue;
                }

                // The leaf is parsed once and then compared against every parameter.
                var parameterInfo = ParameterInfo.FromJObject(nextCondition);
                foreach (var parameter in parameters)
                {
                    if (parameterInfo.Equals(parameter))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        private static bool ContainsConditionForParameters(JObject conditionsObject, ICollection<ParameterInfo> parameters)
        {
            return ContainsConditionForParameters((JArray)conditionsObject["conditions"], parameters);
        }
        
		/// <summary>
		/// Single-parameter form used by AddRelationsToEvaluate, with the same tree walk.
		/// </summary>
		private static bool ContainsConditionForParameter(RelationData relation, ParameterInfo parameterInfo)
		{
			switch (relation.conditions)
			{
				case JObject conditionsObject: return ContainsConditionForParameter(conditionsObject, parameterInfo);
				case JArray conditionsArray: return ContainsConditionForParameter(conditionsArray, parameterInfo);
				default: return false;
			}
		}
		
		private static bool ContainsConditionForParameter(JArray conditionsArray, ParameterInfo parameterInfo)
		{
			foreach (JObject nextCondition in conditionsArray)
			{
				if (nextCondition.ContainsKey("conditional"))
				{
					if (ContainsConditionForParameter((JArray)nextCondition["conditions"], parameterInfo))
					{
						return true;
					}
					continue;
				}

				var conditionParameterInfo = ParameterInfo.FromJObject(nextCondition);
				if (conditionParameterInfo.Equals(parameterInfo))
				{
					return true;
				}
			}
			
			return false;
		}

		private static bool ContainsConditionForParameter(JObject conditionsObject, ParameterInfo parameterInfo)
		{
			return ContainsConditionForParameter((JArray)conditionsObject["conditions"], parameterInfo);
		}
		
		/// <summary>
		/// Flattens all leaf conditions first, then returns true at the first condition whose
		/// interactable is found and needs simulation. Identifiers not found in the array are
		/// skipped.
		/// </summary>
		public static bool RequiresScenarioSimulation(this RelationData relation, InteractableData[] interactables)
		{
			var data = new List<ConditionContent>();
			CollectConditions(relation, data);

			for (int i = 0; i < data.Count; i++)
			{
				if (InteractableUtility.TryGetInteractableDataByIdentifier(data[i].interactableIdentifier, interactables, out var interactableData)
				    && interactableData.RequiresScenarioSimulation())
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Flattens the tree depth-first, appending leaves in document order. A conditions value
		/// that is neither a JObject nor a JArray adds nothing.
		/// </summary>
		public static void CollectConditions(RelationData relation, List<ConditionContent> conditions)
		{
			switch (relation.conditions)
			{
				case JObject conditionsObject: CollectConditions(conditionsObject, conditions); break;
				case JArray conditionsArray: CollectConditions(conditionsArray, conditions); break;
			}
		}

		private static void CollectConditions(JObject conditionsObject, List<ConditionContent> data)
		{
			CollectConditions((JArray)conditionsObject["conditions"], data);
		}
		
		private static void CollectConditions(JArray conditionsArray, List<ConditionContent> data)
		{
			foreach (JObject nextCondition in conditionsArray)
			{
				// A group contributes only its nested leaves, not an entry of its own.
				if (nextCondition.ContainsKey("conditional"))
				{
					CollectConditions((JArray)nextCondition["conditions"], data);
				}
				else
				{
					var conditionContent = ConditionContent.FromJToken(nextCondition);
					data.Add(conditionContent);
				}
			}
		}

		/// <summary>
		/// Returns whether the relation includes a condition for the specified interactable (also if it's in a condition group).
		/// </summary>
		public static bool ContainsConditionForInteractable(RelationData relationData, string interactableIdentifier)
		{
			switch (relationData.conditions)
			{
				case JObject conditionsObject: return ContainsConditionForInteractable(conditionsObject, interactableIdentifier);
				case JArray conditionsArray: return ContainsConditionForInteractable(conditionsArray, interactableIdentifier);
				default: return false;
			}
		}
		
		/// <summary>
		/// Returns whether the relation includes an action for the specified interactable.
		/// </summary>
		public static bool ContainsActionForInteractable(RelationData relationData, string interactableIdentifier)
		{
			// Only the top-level action list is checked, since actions have no nesting here.
			foreach (var action in relationData.actions)
			{
				if (action.interactableIdentifier == interactableIdentifier)
				{
					return true;
				}
			}
			return false;
		}
		
		/// <summary>
		/// Returns whether the relation includes a condition or action for the specified interactable.
		/// </summary>
		public static bool IsInteractablePartOfRelation(this RelationData relationData, string interactableIdentifier)
		{
			// Conditions are checked first, and the action scan runs only if none match.
			return ContainsConditionForInteractable(relationData, interactableIdentifier)
				|| ContainsActionForInteractable(relationData, interactableIdentifier);
		}
		
		private static bool ContainsConditionForInteractable(JArray conditionsArray, string interactableIdentifier)
		{
			foreach (JObject nextCondition in conditionsArray)
			{
				if (nextCondition.ContainsKey("conditional"))
				{
					if (ContainsConditionForInteractable((JArray)nextCondition["conditions"], interactableIdentifier))
					{
						return true;
					}
					continue;
				}

				// Only the interactable identifier is compared; parameter and value are ignored.
				var conditionInteractableIdentifier = ConditionContent.FromJToken(nextCondition).interactableIdentifier;
				if (conditionInteractableIdentifier == interactableIdentifier)
				{
					return true;
				}
			}

			return false;
		}
		
		private static bool ContainsConditionForInteractable(JObject conditionsObject, string interactableIdentifier)
		{
			return ContainsConditionForInteractable((JArray)conditionsObject["conditions"], interactableIdentifier);
		}
	}
}
