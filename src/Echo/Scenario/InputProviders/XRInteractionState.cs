/*
 * XR interaction phases; Ended is zero, so it is the default.
 */
namespace Echo.Scenario.InputProviders
{
    public enum XRInteractionState
    {
        Ended,
        Started,
        Performed
    }
}
