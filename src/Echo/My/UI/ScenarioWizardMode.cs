/*
 * Two wizard modes; CREATE is 0 and the default value.
 */
namespace Echo.My.UI
{
    public enum ScenarioWizardMode
    {
        CREATE,
        EDIT,
    }
}
