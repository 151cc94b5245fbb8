/*
 * Three sort modes, numbered 0 to 2 by their order.
 */
namespace Echo.Create.UI
{
    public enum ScenarioListSortModes
    {
        TITLE,
        MODEL,
        DATE,
    }
}
