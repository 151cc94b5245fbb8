/*
 * Character presets; NONE shares CUSTOM's zero value, so the two compare equal.
 */
namespace Echo.Scenario
{
    public enum AICharacterPreset
    {
        CUSTOM,
        INSTRUCTOR,
        NONE = CUSTOM
    }
}
