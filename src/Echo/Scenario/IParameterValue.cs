/*
 * Covariant read-only parameter value with its field name, change type and owner actor number.
 */
namespace Echo.Scenario
{
    public interface IParameterValue<out T>
    {
        string fieldName { get; }
        T value { get; }
        ChangeType type { get; }
        int ownerActorNumber { get; }

    }
}
