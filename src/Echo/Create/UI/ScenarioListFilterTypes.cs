/*
 * Three filter values, numbered 0 to 2 in declaration order.
 */
namespace Echo.Create.UI
{
    public enum ScenarioListFilterTypes
    {
        CONCEPT,
        TEMPLATES,
        LIVE,
    }
}
