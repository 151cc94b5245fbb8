/*
 * Whether parameter input comes from a physical source or an external one.
 */
namespace Echo.Scenario.InputProviders
{
    public enum ParameterInputSource
    {
        PHYSICAL,
        EXTERNAL
    }
}
