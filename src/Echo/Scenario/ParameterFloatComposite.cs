/*
 * Parameter composite bound to a FloatInstance, with no behavior of its own.
 */
namespace Echo.Scenario
{
    public sealed class ParameterFloatComposite : ParameterComponentComposite<FloatInstance>
    {
        
    }
}
