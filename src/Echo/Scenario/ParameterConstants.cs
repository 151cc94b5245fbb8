/*
 * Named display strings for boolean, none and built-in asset parameter values, with helpers that
 * build the default asset options and test strings against them.
 */
using System.Collections.Generic;

namespace Echo.Scenario
{
    public static class ParameterEnumValues
    {
        /// <summary>
        /// The false string is at index 0 and the true string at index 1.
        /// </summary>
        public static readonly string[] DEFAULT_BOOLEAN_VALUES = { "Uit", "Aan" };
        public const           string   DEFAULT_TRUE           = "Aan";
        public const           string   DEFAULT_FALSE          = "Uit";
        public const           string   BUILD_IN_ASSET_REFERENCE_NAME = "Ingebouwd";
        public const           string   NONE_STRING = "Geen";
        public const           string   NONE_STRING_EN = "None";
        /// <summary>
        /// NONE, DEFAULT and the other assigned names are aliases, so comparing against either name
        /// gives the same result.
        /// </summary>
        public const           string   NONE = NONE_STRING;
        public const           string   NONE_ENGLISH = NONE_STRING_EN;
        public const           string   DEFAULT = BUILD_IN_ASSET_REFERENCE_NAME;
        public const           string   FALSE_DUTCH_NAME = DEFAULT_FALSE;
        public const           string   TRUE_DUTCH_NAME = DEFAULT_TRUE;

        public static List<string> GetDefaultValuesForAssetParameters()
        {
            // Returns a new list on each call, with the none entry first and the built-in entry
            // second.
            return new List<string>
            {
                NONE_STRING,
                BUILD_IN_ASSET_REFERENCE_NAME,
            };
        }

        public static bool IsBuildInAssetName(string name)
        {
            return name == BUILD_IN_ASSET_REFERENCE_NAME;
        }

        /// <summary>
        /// Accepts both NONE_STRING and NONE_STRING_EN, using exact, case-sensitive comparison.
        /// </summary>
        public static bool IsNoneString(string value)
        {
            return value == NONE_STRING || value == NONE_STRING_EN;
        }
    }
}
