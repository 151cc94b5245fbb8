/*
 * Builds the Create application's organisation data steps and adds one step of its own that
 * downloads the files attached to AI assistants in the loaded scenarios. Individual accounts skip
 * the template and interactable steps. Public AI data is added only for users outside public
 * storage who are not the AI development account.
 */
using Echo.Platform.Systems;
using Echo.Scenario;
using OpenAI;
using UnityEngine;

namespace Echo.Networking
{
    /// <summary>
    /// Operation to stream in and load data from the organisation for Create.
    /// </summary>
    public class CreateOrganisationDataDownloadOperation : OrganisationDataDownloadOperation
    {
        #region Generated Public Methods
        /// <inheritdoc />
        public CreateOrganisationDataDownloadOperation(UserInOrganization user) : base(user) { }
        #endregion

        /// <summary>
        /// The title key is protected so subclasses can reuse it; the error key is used only by
        /// DownloadFilesForAssistants.
        /// </summary>
        protected const string AI_ASSISTANT_FILES_OPERATION_KEY = "echo_operation_ai_assistant_files";
        private const   string AI_ASSISTANT_FILES_ERROR_KEY     = "echo_operation_ai_assistant_files_error";


        /// <summary>
        /// The assistant files step is registered after the scenario and assistant data steps,
        /// because it reads scenarios that ScenarioSystem has already loaded.
        /// </summary>
        protected override void LoadSubOperations()
        {
            AddSubOperation(GetLocalizedString(MODEL_OPERATION_KEY), DownloadModelDataOfOrganization);
            AddSubOperation(GetLocalizedString(SCENARIO_OPERATION_KEY), DownloadScenariosForCreate);
            AddSubOperation(GetLocalizedString(SCENARIO_CREATION_DATA_OPERATION_KEY), DownloadScenarioCreationData);
            
            // Individual accounts get no template, interactable, interactable group or
            // interactable create-data steps.
            if (!_user.IsIndividualAccount())
            {
                AddSubOperation(GetLocalizedString(TEMPLATE_OPERATION_KEY), DownloadTemplates);
                AddSubOperation(GetLocalizedString(INTERACTABLE_DATA_OPERATION_KEY), DownloadInteractableDataOfOrganization);
                AddSubOperation(GetLocalizedString(INTERACTABLE_GROUP_OPERATION_KEY), DownloadInteractableGroupsOfOrganization);
                AddSubOperation(GetLocalizedString(INTERACTABLE_CREATE_DATA_OPERATION_KEY), DownloadInteractableCreateDataOfOrganization);
            }
            
            AddSubOperation(GetLocalizedString(AI_VOICE_DATA_OPERATION_KEY), DownloadAIVoiceData);
            // The OpenAI and ElevenLabs steps are registered after the voice data step and before
            // the assistant steps.
            AddSubOperation(GetLocalizedString(AI_CHAT_INITIALIZE_OPERATION_KEY), InitializeOpenAI);
            AddSubOperation(GetLocalizedString(AI_VOICE_INITIALIZE_OPERATION_KEY), InitializeElevenLabs);
            AddSubOperation(GetLocalizedString(AI_ASSISTANT_DATA_OPERATION_KEY), DownloadAIAssistantData);
            AddSubOperation(GetLocalizedString(AI_ASSISTANT_FILES_OPERATION_KEY), DownloadFilesForAssistants);

            //Load of the public content is for the organization user that is not the development account.
            if (_user.UsesPublicStorage() == false && _user.IsAIDevelopmentAccount() == false)
            {
                // Create also fetches public AI interactable create data and groups, which the
                // Explore list does not.
                AddSubOperation(GetLocalizedString(PUBLIC_AI_MODEL_OPERATION_KEY), DownloadPublicAIModelData);
                AddSubOperation(GetLocalizedString(PUBLIC_AI_INTERACTABLE_OPERATION_KEY), DownloadPublicAIInteractableData);
                AddSubOperation(GetLocalizedString(PUBLIC_AI_INTERACTABLE_CREATE_DATA_OPERATION_KEY), DownloadPublicAIInteractableCreateData);
                AddSubOperation(GetLocalizedString(PUBLIC_AI_INTERACTABLE_GROUP_OPERATION_KEY), DownloadPublicAIInteractableGroups);
            }
        }
        
        /// <summary>
        /// Create uses the default scenario options, not options built for the user.
        /// </summary>
        private void DownloadScenariosForCreate()
        {
            var options = ScenarioDownloadOptions.Default;
            DownloadScenarios(options);
        }
        
        /// <summary>
        /// Fails with the assistant files error if CreateAISystem is missing or no scenarios are
        /// loaded. Otherwise it reports progress until the system signals that it is done.
        /// </summary>
        protected void DownloadFilesForAssistants()
        {
            var system = EchoApp.GetSharedSystem<CreateAISystem>();
            var scenarioSystem = EchoApp.GetSharedSystem<ScenarioSystem>();

            if (system != null)
            {
                // Only scenarios already held by ScenarioSystem are considered; nothing is
                // downloaded here to fill them in.
                ScenarioData[] scenarios = scenarioSystem.GetLoadedScenarios();
                if (scenarios != null)
                {
                    // The callback may fire many times; only the call with IsDone decides success
                    // or failure.
                    system.DownloadFilesForAssistantsInScenarios(scenarios, (update) =>
                    {
                        if (update.IsDone)
                        {
                            if(update.success)
                                OnSuccess();
                            else
                                OnFailed(GetLocalizedString(AI_ASSISTANT_FILES_ERROR_KEY));
                        }
                        else
                        {
                           // Intermediate updates show a count, for example "3/10" when three of
                           // ten results have arrived.
                           SignalSubOperationUpdate($"{update.resultCount}/{update.totalCount}");
                        }
                    });
                }
                else
                {
                    OnFailed(GetLocalizedString(AI_ASSISTANT_FILES_ERROR_KEY));
                }
            }
            else
            {
                OnFailed(GetLocalizedString(AI_ASSISTANT_FILES_ERROR_KEY));
            }
        }
    }
}
