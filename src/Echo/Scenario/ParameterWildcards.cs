/*
 * Holds the names and values of the two float wildcards that let a float stand in for a boolean,
 * plus JObject and float extensions that test for them. False is 0 and true is positive infinity,
 * so an ordinary reading such as 1f counts as neither.
 */
using System.Globalization;
using Newtonsoft.Json.Linq;

namespace Echo.Scenario
{
    /// <summary>
    /// Contains constants for using wildcards in the scenario authoring tool.
    /// </summary>
    public static class ParameterWildcards
    {
        public const string FLOAT_FALSE_NAME = "false-float";
        public const float FLOAT_FALSE = 0f;
        public const string FLOAT_TRUE_NAME = "true-float";
        public const float FLOAT_TRUE = float.PositiveInfinity;
        public const string BOOLEAN_FLOAT_OFF_STATE_NAME = FLOAT_FALSE_NAME;
        public const string BOOLEAN_FLOAT_ON_STATE_NAME = FLOAT_TRUE_NAME;
        public const string WILDCARD_KEY = "wildcards";
        public const string FALSE_FLOAT_KEY = FLOAT_FALSE_NAME;
        public const string TRUE_FLOAT_KEY = FLOAT_TRUE_NAME;

        public static bool UsesBooleanFloat(this JObject wildcards)
        {
            return wildcards.ContainsKey(FLOAT_FALSE_NAME)
                && wildcards.ContainsKey(FLOAT_TRUE_NAME);
        }
        
        public static bool UsesFloatWildcardValues(this JObject wildcards)
        {
            // Expects both keys to be present, which UsesBooleanFloat checks; for a missing key
            // the JObject indexer yields a null token.
            return wildcards[FLOAT_FALSE_NAME].Type == JTokenType.Float
                && wildcards[FLOAT_TRUE_NAME].Type == JTokenType.Float;
        }
        
        public static bool IsBooleanFloat(this float value)
        {
            // Uses exact comparison: 0f and -0f match FLOAT_FALSE, positive infinity matches
            // FLOAT_TRUE, and 1f or NaN match neither.
            return value == FLOAT_FALSE || value == FLOAT_TRUE;
        }
        
        public static bool IsTrueFloat(string value)
        {
            // Compares with the invariant-culture text of positive infinity, so the result does
            // not depend on the current culture.
            return value == FLOAT_TRUE.ToString(CultureInfo.InvariantCulture);
        }
    }
}
