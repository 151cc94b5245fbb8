/*
 * Filters for the scenario list: concepts, templates or live scenarios.
 */
namespace Echo.Create.UI
{
    public enum ScenarioListFilterType
    {
        CONCEPT,
        TEMPLATES,
        LIVE
    }
}
