/*
 * Whether the scenario wizard creates a new scenario or edits one.
 */
namespace Echo
{
    public enum ScenarioWizardMode
    {
        CREATE,
        EDIT
    }
}
