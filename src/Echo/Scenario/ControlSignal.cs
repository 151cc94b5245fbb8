/*
 * Reports whether a relation's conditions hold the "Held" control value. A conditions object is
 * unwrapped to its "conditions" array, and the array is walked recursively through nested
 * conditional groups, stopping at the first match. Any other shape of conditions yields false.
 */
using Newtonsoft.Json.Linq;

namespace Echo.Scenario
{
  public static class ControlSignal
  {
    private const string HELD_CONTROL = "Held";

    // ------------------ Public methods ------------------

    public static bool ContainsControlSignal(RelationData relation)
    {
      // The runtime type of conditions picks the path. Anything that is neither a JObject nor a
      // JArray, including null, counts as having no control signal.
      switch (relation.conditions) {
        case JObject conditionsObject:
          return ConditionsObjectContainsControlSignal(conditionsObject);
        case JArray conditionsArray:
          return ConditionsArrayContainsControlSignal(conditionsArray);
        default:
          return false;
      }
    }

    public static bool IsControlSignal(JValue value)
    {
      // Only string tokens can match. A number, boolean or null token returns false before any
      // text is compared.
      return value.Type == JTokenType.String && IsControlSignal(value.ToString());
    }

    public static bool IsControlSignal(string value)
    {
      return value == HELD_CONTROL;
    }

    // ------------------ Private methods ------------------

    private static bool ConditionsObjectContainsControlSignal(JObject conditionsObject)
    {
      return ConditionsArrayContainsControlSignal((JArray)conditionsObject["conditions"]);
    }

    private static bool ConditionsArrayContainsControlSignal(JArray conditionsArray)
    {
      // Each element is cast to JObject. A nested group that finds no match does not end the
      // search; the loop continues with the next sibling, so only a match returns early.
      foreach (JObject condition in conditionsArray) {
        // Handle nested conditions object
        bool hasNestedConditions = condition.ContainsKey("conditional");

        if (hasNestedConditions) {
          bool nestedConditionsContainControlSignal = ConditionsArrayContainsControlSignal((JArray)condition["conditions"]);

          if (nestedConditionsContainControlSignal) {
            return true;
          }
          
          continue;
        }

        var conditionContent = ConditionContent.FromJToken(condition);
        var conditionValue = conditionContent.fieldValue;

        if (IsControlSignal(conditionValue)) {
          return true;
        }
      }

      return false;
    }
  }
}
