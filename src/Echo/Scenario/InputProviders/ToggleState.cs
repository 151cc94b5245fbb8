/*
 * Two-state toggle; Off is zero, so it is the default.
 */
namespace Echo.Scenario.InputProviders
{
    public enum ToggleState
    {
        Off,
        On
    }
}
