/*
 * Loads organization models, scenarios and interactable lists from the local file cache rather
 * than the network. Each load goes through a shared system looked up with EchoApp.GetSharedSystem.
 * Each method reports through OnSuccess or a localized OnFailed, and fails at once when its system
 * is not registered. The name and error keys reuse the same "echo_operation_org" strings as the
 * download operation, so both show the same localized texts.
 */
using Echo.Scenario;
using Echo.Shared.Api;
using System.Threading.Tasks;

namespace Echo.Networking
{
    public abstract class OrganisationDataLoadOperation : OperationBase
    {
        private const string OPERATION_NAME_KEY = "echo_operation_org";

        protected const string MODEL_OPERATION_KEY = OPERATION_NAME_KEY + "_model";
        protected const string SCENARIO_OPERATION_KEY = OPERATION_NAME_KEY + "_scenario";
        protected const string INTERACTABLE_DATA_OPERATION_KEY = OPERATION_NAME_KEY + "_interactabledata";

        private const string MODEL_ERROR_KEY = OPERATION_NAME_KEY + "_model_error";
        private const string SCENARIO_ERROR_KEY = OPERATION_NAME_KEY + "_scenario_error";
        private const string INTERACTABLE_DATA_ERROR_KEY = OPERATION_NAME_KEY + "_interactabledata_error";

        public override string OperationName =>
            GetLocalizedString(OPERATION_NAME_KEY);

        protected OrganisationDataLoadOperation(UserInOrganization user) : base(user)
        {
        }

        protected void LoadModelsOfOrganization()
        {
            ModelSystem modelSystem = EchoApp.GetSharedSystem<ModelSystem>();

            if (modelSystem != null)
            {
                // The async load starts on a thread-pool thread and the task is not awaited, so
                // this method returns before loading ends. The outcome arrives only through the
                // callback, which may run off the calling thread.
                Task.Run(() =>
                {
                    return modelSystem.LoadModelListFromFileCacheAsync(_user, ContentType.ORGANIZATION, result =>
                    {
                        if (result.success)
                            OnSuccess();
                        else
                            OnFailed(GetLocalizedString(MODEL_ERROR_KEY));
                    });
                });
            }
            else
                OnFailed(GetLocalizedString(MODEL_ERROR_KEY));
        }

        protected void LoadScenarios()
        {
            ScenarioSystem scenarioSystem = EchoApp.GetSharedSystem<ScenarioSystem>();

            if (scenarioSystem != null)
            {
                Task.Run(() =>
                {
                    // Scenarios are loaded for the user alone, with no ContentType, unlike the
                    // model and interactable loads.
                    return scenarioSystem.LoadScenariosFromFileCacheAsync(_user, result =>
                    {
                        if (result.success)
                            OnSuccess();
                        else
                            OnFailed(GetLocalizedString(SCENARIO_ERROR_KEY));
                    });
                });
            }
            else
                OnFailed(GetLocalizedString(SCENARIO_ERROR_KEY));
        }

        protected void LoadInteractableDataOfOrganization()
        {
            InteractableSystem interactableSystem = EchoApp.GetSharedSystem<InteractableSystem>();

            if (interactableSystem != null)
            {
                Task.Run(() =>
                {
                    // Only the ORGANIZATION interactable list is loaded; this class has no
                    // public-AI load.
                    return interactableSystem.LoadInteractableListFromFileCacheAsync(_user, ContentType.ORGANIZATION, result =>
                    {
                        if (result.success)
                            OnSuccess();
                        else
                            OnFailed(GetLocalizedString(INTERACTABLE_DATA_ERROR_KEY));
                    });
                });
            }
            else
                OnFailed(GetLocalizedString(INTERACTABLE_DATA_ERROR_KEY));
        }
    }
}
