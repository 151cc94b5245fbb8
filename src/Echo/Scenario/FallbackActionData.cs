/*
 * Holds the duration and end value of a fallback action, parsed from JSON by FromJToken. A
 * newEndValue that is not a JSON scalar fails the JValue cast with InvalidCastException.
 */
using Echo.Shared;
using Newtonsoft.Json.Linq;

namespace Echo.Scenario
{
    public struct FallbackActionData
    {
        public float duration;
        public JValue newEndValue;

        public override string ToString()
        {
            return $"duration: {duration}, newEndValue: {newEndValue}";
        }

        public static FallbackActionData FromJToken(JToken jToken)
        {
            return new FallbackActionData
            {
                duration = jToken["duration"].FloatValue(),
                newEndValue = (JValue)jToken["newEndValue"],
            };
        }
    }
}
