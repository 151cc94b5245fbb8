/*
 * Scenario kinds: interactive or conversational.
 */
namespace Echo.Create.UI
{
    public enum ScenarioEntryType
    {
        INTERACTIVE,
        CONVERSATIONAL
    }
}
