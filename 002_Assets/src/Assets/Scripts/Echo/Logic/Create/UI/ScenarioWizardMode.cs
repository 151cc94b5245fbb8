namespace Echo.Create.UI
{
    public enum ScenarioWizardMode
    {
        CREATE,
        EDIT
    }
}
