/*
 * Defines the serialized, string-based form of a relation (conditions plus actions) and extension
 * methods that run it against an IScenarioDataProvider. Each condition's text is parsed to a
 * JValue using its declared data type and compared through the provider. Each action is converted
 * to ConditionActionData with fixed timing settings and loaded into the parameter that the
 * provider finds.
 */
using Echo.Shared;
using Newtonsoft.Json.Linq;
using System;

namespace Echo.Scenario
{
    [Serializable]
    public struct RawConditionData
    {
        public const string INSPECTOR_NAME = "Condition";
        
        public ParameterInfo parameter;
        public ParameterDataType dataType;
        public ComparisonOperator comparison;
        public string value;

        /// <summary>
        /// A condition needs a valid parameter reference and a non-empty value string; its data
        /// type and operator are not checked.
        /// </summary>
        public bool IsValid()
        {
            return parameter.IsValid() && !String.IsNullOrEmpty(value);
        }
    }

    [Serializable]
    public class RawRelationData
    {
        public RawConditionData[] conditions;
        public RawActionData[] actions;
    }

    public static class RawRelationDataExtensions
    {
        /// <summary>
        /// The provider's player actor number is passed on as the participant. A parameter the
        /// provider cannot find is skipped silently through the null-conditional call.
        /// </summary>
        public static void Execute(this RawActionData action, IScenarioDataProvider provider, bool isLocal)
        {
            ConditionActionData data = action.ToConditionActionData();
            int participantActorNumber = provider.GetPlayerData().actorNumber;
            
            ParameterInstance parameter = provider.GetParameter(data.interactableIdentifier, data.parameterTitle);
            parameter?.LoadConditionAction(data, isLocal, participantActorNumber);
        }
        
        public static void Execute(this RawActionData[] actions, IScenarioDataProvider provider, bool isLocal)
        {
            foreach (RawActionData action in actions)
            {
                action.Execute(provider, isLocal);
            }
        }

        public static bool Evaluate(this RawConditionData[] conditions, IScenarioDataProvider provider)
        {
            // An empty array counts as satisfied. Otherwise every condition must hold, and
            // checking stops at the first failure, so later conditions are neither parsed nor
            // compared.
            if (conditions.Length == 0) 
                return true;

            foreach (RawConditionData condition in conditions)
            {
                if (!condition.Evaluate(provider))
                    return false;
            }
            
            return true;
        }
        
        public static bool Evaluate(this RawConditionData condition, IScenarioDataProvider provider)
        {
            string identifier = condition.parameter.interactableIdentifier;
            string title = condition.parameter.parameterTitle;
            ComparisonOperator comparison = condition.comparison;
            // The stored text is converted using the condition's declared data type before the
            // provider compares it with the scenario's value.
            JValue value = JValueUtility.ParseToParameterDataType(condition.value, condition.dataType);

            return provider.CompareToScenarioValue(identifier, title, comparison, value);
        }
        
        public static bool EvaluateConditions(this RawRelationData relation, IScenarioDataProvider provider)
        {
            return relation.conditions.Evaluate(provider);
        }

        /// <summary>
        /// Returns true as soon as any condition's value string is a control signal; actions are
        /// not inspected.
        /// </summary>
        public static bool ContainsControlSignal(this RawRelationData relation)
        {
            foreach (RawConditionData condition in relation.conditions)
            {
                if (ControlSignal.IsControlSignal(condition.value))
                {
                    return true;
                }
            }
            return false;
        }
        
        public static ConditionActionData ToConditionActionData(this RawActionData actionData)
        {
            string identifier = actionData.parameter.interactableIdentifier;
            string title = actionData.parameter.parameterTitle;

            // Unlike a condition, the new value is parsed without an explicit data type.
            var parsedValue = JValueUtility.ParseToParameterDataType(actionData.newValue);

            // Only the identifier, title, duration, speed and new value come from the raw action.
            // The progress type, zero delay, updatesDefaultBehaviour and one-second fallback
            // duration are fixed for every converted action, and the interactable title is left
            // empty.
            return new ConditionActionData
            {
                interactableTitle = String.Empty,
                interactableIdentifier = identifier,
                parameterTitle = title,
                
                progressType = (int)ParameterProgressType.ENDING_VALUE_WITH_DURATION,
                duration = actionData.duration,
                delay = 0,
                speed = actionData.speed,
                
                updatesDefaultBehaviour = true,
                fallbackDuration = 1f,
                newEndValue = parsedValue
            };
        }
    }
}
