/*
 * Handle positions: at the minimum or at the maximum.
 */
namespace Echo.Scenario.InputProviders
{
    public enum HandleState
    {
        AtMin,
        AtMax
    }
}
