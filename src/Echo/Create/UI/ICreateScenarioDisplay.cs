/*
 * Exposes the scenario entry currently shown in a creation display.
 */
namespace Echo.Create.UI
{
    public interface ICreateScenarioDisplay
    {
        ScenarioEntry DisplayedEntry { get; }

	}
}
