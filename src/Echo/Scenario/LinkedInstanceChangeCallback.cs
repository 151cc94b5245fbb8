/*
 * Callback that receives the new and the previous linked instance indices, in that order.
 */
namespace Echo.Scenario
{
    public delegate void LinkedInstanceChangeCallback(int newInstanceIndex, int previousInstanceIndex);
}
