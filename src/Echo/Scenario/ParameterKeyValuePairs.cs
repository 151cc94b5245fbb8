namespace Echo.Scenario
{
    /// <summary>
    /// Contains constants for parameters whose values are chosen from named key-value pairs in the scenario authoring tool.
    /// </summary>
    public static class ParameterKeyValuePairs
    {
        public const string KEY_VALUE_PAIRS = "keyvaluepairs";
    }
}
