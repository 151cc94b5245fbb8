/*
 * Parameter composite bound to a StringInstance, with no behavior of its own.
 */
namespace Echo.Scenario
{
    public sealed class ParameterStringComposite : ParameterComponentComposite<StringInstance>
    {
        
    }
    
}
