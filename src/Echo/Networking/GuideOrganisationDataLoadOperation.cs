
/*
 * Registers three load steps for the guide flow, covering models, scenarios and interactable data
 * of the organization, each labelled with a localized string.
 */
namespace Echo.Networking
{
    public class GuideOrganisationDataLoadOperation : OrganisationDataLoadOperation
    {
        public GuideOrganisationDataLoadOperation(UserInOrganization user) : base(user)
        {
        }

        protected override void LoadSubOperations()
        {
            AddSubOperation(GetLocalizedString(MODEL_OPERATION_KEY), LoadModelsOfOrganization);
            AddSubOperation(GetLocalizedString(SCENARIO_OPERATION_KEY), LoadScenarios);
            AddSubOperation(GetLocalizedString(INTERACTABLE_DATA_OPERATION_KEY), LoadInteractableDataOfOrganization);
        }
    }
}
