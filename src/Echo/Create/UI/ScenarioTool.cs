/*
 * Scenario tools; Spider is an alias that shares RelationLink's value of zero.
 */
namespace Echo.Create.UI
{
    public enum ScenarioTool
    {
        RelationLink,
        Spider = RelationLink
    }
}
