/*
 * String constants naming the interactable and conversational scenario interaction types.
 */
namespace Echo.Scenario
{
    public static class ScenarioInteractionType
    {
        public const string Interactable = "interactable";
        public const string Conversational = "conversational";
    }
}
