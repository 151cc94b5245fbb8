
/*
 * Registers three load steps (models, scenarios and interactable data of the organization) for the
 * explore flow, with each step labelled by a localized string from the base class.
 */
namespace Echo.Networking
{
    public class ExploreOrganisationDataLoadOperation : OrganisationDataLoadOperation
    {
        public ExploreOrganisationDataLoadOperation(UserInOrganization user) : base(user)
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
