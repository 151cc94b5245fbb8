/*
 * Sort keys for the scenario list; NONE is zero, so it is the default.
 */
namespace Echo.Create.UI
{
    public enum ScenarioListSortMode
    {
        NONE,
        DATE,
        MODEL,
        TITLE,
        TYPE
    }
}
