namespace Echo.Scenario
{
    public enum ChangeType
    {
        INITIALIZATION_VALUE,
        SCENARIO_VALUE,
        USER_VALUE,
        INTERPOLATION_VALUE,
        LOCAL_GUIDE_VALUE,
        LOCAL_EXPLORE_VALUE,
        SCENARIO_ACTION,
        CONDITION_ACTION,
        USER_ACTION,
        FALLBACK_ACTION
    }
}
