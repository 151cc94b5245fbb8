/*
 * Implemented by parameters that expose a ParameterInputProvider for user input.
 */
namespace Echo.Scenario.InputProviders
{
    public interface IUserInputParameter
    {
        ParameterInputProvider GetInputProvider();
    }
}
