/*
 * Fetches an organisation user's content from the network into the app's shared systems. That
 * content covers models, scenarios, interactables with their groups and creation data, playthrough
 * logbook data, templates, AI voice and assistant data, account details and public-AI content.
 * Each protected step looks up its system with EchoApp.GetSharedSystem and starts one download for
 * the _user held by OperationBase. It reports back through OnSuccess, or through OnFailed with a
 * localized message from its error key. Steps over many items also forward progress through
 * SignalSubOperationUpdate, and the ContentType helpers at the end let organization and public-AI
 * steps share one download path.
 */
using Cysharp.Threading.Tasks;
using Echo.AI;
using Echo.Scenario;
using Echo.Shared.Api;
using Echo.Scenario.Progress;
using OpenAI.Assistants;

namespace Echo.Networking
{
    /// <summary>
    /// No step runs by itself: each protected method starts one download and ends it through
    /// OnSuccess or OnFailed, so whatever calls them sets the order.
    /// </summary>
    public abstract class OrganisationDataDownloadOperation : OperationBase
    {
        /// <summary>
        /// Localization key for the operation's name; the organization keys below extend it, e.g.
        /// "echo_operation_org" + "_model" gives "echo_operation_org_model".
        /// </summary>
        private const string OPERATION_NAME_KEY = "echo_operation_org";

        /// <summary>
        /// Protected so derived classes can name their steps; none of these operation keys is read
        /// inside this class.
        /// </summary>
        protected const string MODEL_OPERATION_KEY = OPERATION_NAME_KEY + "_model";
        protected const string SCENARIO_OPERATION_KEY = OPERATION_NAME_KEY + "_scenario";
        protected const string INTERACTABLE_DATA_OPERATION_KEY = OPERATION_NAME_KEY + "_interactabledata";
        protected const string LOGBOOK_OPERATION_KEY = OPERATION_NAME_KEY + "_logbook";
        protected const string TEMPLATE_OPERATION_KEY = OPERATION_NAME_KEY + "_template";
        protected const string SCENARIO_CREATION_DATA_OPERATION_KEY = OPERATION_NAME_KEY + "_scenariocreate";
        protected const string INTERACTABLE_GROUP_OPERATION_KEY = OPERATION_NAME_KEY + "_interactablegroup";
        protected const string INTERACTABLE_CREATE_DATA_OPERATION_KEY = OPERATION_NAME_KEY + "_interactablecreate";
        protected const string AI_CHAT_INITIALIZE_OPERATION_KEY = "echo_operation_ai_chat_initialize";
        protected const string AI_VOICE_INITIALIZE_OPERATION_KEY = "echo_operation_ai_voice_initialize";
        protected const string AI_VOICE_DATA_OPERATION_KEY = "echo_operation_ai_voice_data";
        protected const string AI_ASSISTANT_DATA_OPERATION_KEY = "echo_operation_ai_assitant_data";
        protected const string PUBLIC_AI_MODEL_OPERATION_KEY = "echo_operation_public_ai_model";
        protected const string PUBLIC_AI_INTERACTABLE_OPERATION_KEY = "echo_operation_public_ai_interactable";
        protected const string PUBLIC_AI_INTERACTABLE_CREATE_DATA_OPERATION_KEY = "echo_operation_public_ai_interactablecreate";
        protected const string PUBLIC_AI_INTERACTABLE_GROUP_OPERATION_KEY = "echo_operation_public_ai_interactablegroup";
        protected const string ACCOUNT_DETAILS_OPERATION_KEY = "echo_operation_account_details";

        /// <summary>
        /// Passed to GetLocalizedString when a step fails; each mirrors an operation key with
        /// "_error" appended, e.g. "echo_operation_org_model_error".
        /// </summary>
        private const string MODEL_ERROR_KEY = OPERATION_NAME_KEY + "_model_error";
        private const string SCENARIO_ERROR_KEY = OPERATION_NAME_KEY + "_scenario_error";
        private const string INTERACTABLE_DATA_ERROR_KEY = OPERATION_NAME_KEY + "_interactabledata_error";
        private const string LOGBOOK_ERROR_KEY = OPERATION_NAME_KEY + "_logbook_error";
        private const string TEMPLATE_ERROR_KEY = OPERATION_NAME_KEY + "_template_error";
        private const string SCENARIO_CREATION_DATA_ERROR_KEY = OPERATION_NAME_KEY + "_scenariocreate_error";
        private const string INTERACTABLE_GROUP_ERROR_KEY = OPERATION_NAME_KEY + "_interactablegroup_error";
        private const string INTERACTABLE_CREATE_DATA_ERROR_KEY = OPERATION_NAME_KEY + "_interactablecreate_error";
        private const string AI_CHAT_INITIALIZE_ERROR_KEY = "echo_operation_ai_chat_initialize_error";
        private const string AI_VOICE_INITIALIZE_ERROR_KEY = "echo_operation_ai_voice_initialize_error";
        private const string AI_VOICE_DATA_ERROR_KEY = "echo_operation_ai_voice_data_error";
        private const string AI_ASSISTANT_DATA_ERROR_KEY = "echo_operation_ai_assitant_data_error";
        private const string PUBLIC_AI_MODEL_ERROR_KEY = "echo_operation_public_ai_model_error";
        private const string PUBLIC_AI_INTERACTABLE_ERROR_KEY = "echo_operation_public_ai_interactable_error";
        private const string PUBLIC_AI_INTERACTABLE_CREATE_DATA_ERROR_KEY = "echo_operation_public_ai_interactablecreate_error";
        private const string PUBLIC_AI_INTERACTABLE_GROUP_ERROR_KEY = "echo_operation_public_ai_interactablegroup_error";
        private const string ACCOUNT_DETAILS_ERROR_KEY = "echo_operation_account_details_error";

        /// <summary>
        /// Looked up in localization on every read, since the property is expression-bodied.
        /// </summary>
        public override string OperationName =>
            GetLocalizedString(OPERATION_NAME_KEY);

        protected OrganisationDataDownloadOperation(UserInOrganization user) : base(user)
        {
        }

        /// <summary>
        /// Shares DownloadModelData with DownloadPublicAIModelData, differing only in ContentType
        /// and error key.
        /// </summary>
        protected void DownloadModelDataOfOrganization()
        {
            DownloadModelData(ContentType.ORGANIZATION, MODEL_ERROR_KEY);
        }

        protected void DownloadScenarios(ScenarioDownloadOptions options)
        {
            // A missing system counts as failure: the download never starts and OnFailed is called
            // before this method returns.
            ScenarioSystem system = EchoApp.GetSharedSystem<ScenarioSystem>();

            if (system != null)
            {
                // The options are handed unchanged to ScenarioSystem.DownloadScenarios for this
                // user.
                system.DownloadScenarios(_user, options, update =>
                {
                    // The callback fires repeatedly; until IsDone it only forwards progress, e.g.
                    // resultCount 3 and totalCount 10 show as "3/10".
                    if (update.IsDone)
                    {
                        if (update.success)
                        {
                            // Loading and saving the downloaded JSON happens before OnSuccess, so
                            // the step counts as done only once that processing has run.
                            system.LoadAndSaveScenariosFromDownloadedJson(_user);
                            OnSuccess();
                        }
                        else
                            OnFailed(GetLocalizedString(SCENARIO_ERROR_KEY));
                    }
                    else
                        SignalSubOperationUpdate($"{update.resultCount}/{update.totalCount}");
                });
            }
            else
                OnFailed(GetLocalizedString(SCENARIO_ERROR_KEY));
        }

        /// <summary>
        /// Goes through the shared DownloadInteractableData helper with ContentType.ORGANIZATION.
        /// </summary>
        protected void DownloadInteractableDataOfOrganization()
        {
            DownloadInteractableData(ContentType.ORGANIZATION, INTERACTABLE_DATA_ERROR_KEY);
        }

        /// <summary>
        /// Logbook data arrives as a single result, with no progress updates.
        /// </summary>
        protected void DownloadPlayThroughData()
        {
            ScenarioSystem system = EchoApp.GetSharedSystem<ScenarioSystem>();

            if (system != null)
            {
                system.DownloadPlayThroughData(_user, result =>
                {
                    if (result.success)
                        OnSuccess();
                    else
                        OnFailed(GetLocalizedString(LOGBOOK_ERROR_KEY));
                });
            }
            else
                OnFailed(GetLocalizedString(LOGBOOK_ERROR_KEY));
        }

        /// <summary>
        /// Reports progress like DownloadScenarios, but nothing is loaded or saved after success.
        /// </summary>
        protected void DownloadScenarioCreationData()
        {
            ScenarioSystem system = EchoApp.GetSharedSystem<ScenarioSystem>();

            if (system != null)
            {
                system.DownloadCreationData(_user, update =>
                {
                    if (update.IsDone)
                    {
                        if (update.success)
                            OnSuccess();
                        else
                            OnFailed(GetLocalizedString(SCENARIO_CREATION_DATA_ERROR_KEY));
                    }
                    else
                        SignalSubOperationUpdate($"{update.resultCount}/{update.totalCount}");
                });
            }
            else
                OnFailed(GetLocalizedString(SCENARIO_CREATION_DATA_ERROR_KEY));
        }

        /// <summary>
        /// Templates also come back as one result, without progress.
        /// </summary>
        protected void DownloadTemplates()
        {
            ScenarioSystem system = EchoApp.GetSharedSystem<ScenarioSystem>();

            if (system != null)
            {
                system.DownloadTemplates(_user, result =>
                {
                    if (result.success)
                        OnSuccess();
                    else
                        OnFailed(GetLocalizedString(TEMPLATE_ERROR_KEY));
                });
            }
            else
                OnFailed(GetLocalizedString(TEMPLATE_ERROR_KEY));
        }

        /// <summary>
        /// Goes through the shared DownloadInteractableGroups helper with ContentType.ORGANIZATION.
        /// </summary>
        protected void DownloadInteractableGroupsOfOrganization()
        {
            DownloadInteractableGroups(ContentType.ORGANIZATION, INTERACTABLE_GROUP_ERROR_KEY);
        }

        /// <summary>
        /// Goes through the shared DownloadInteractableCreateData helper with
        /// ContentType.ORGANIZATION.
        /// </summary>
        protected void DownloadInteractableCreateDataOfOrganization()
        {
            DownloadInteractableCreateData(ContentType.ORGANIZATION, INTERACTABLE_CREATE_DATA_ERROR_KEY);
        }

        /// <summary>
        /// Starts the OpenAI client with the key stored in the user's organization content; if the
        /// client does not start, the step fails with the chat initialize error.
        /// </summary>
        protected void InitializeOpenAI()
        {
            AISystem system = EchoApp.GetSharedSystem<AISystem>();

            if(system != null)
            {
                string key = _user.organization_content.openAiKey;

                system.InitializeOpenAIAsync(key, result =>
                {
                    if (result.success)
                        OnSuccess();
                    else
                        OnFailed(GetLocalizedString(AI_CHAT_INITIALIZE_ERROR_KEY));
                });
            }
            else
                OnFailed(GetLocalizedString(AI_CHAT_INITIALIZE_ERROR_KEY));
        }

        /// <summary>
        /// Works the same way as InitializeOpenAI, but uses the organization's elevenLabsKey and
        /// the voice initialize error.
        /// </summary>
        protected void InitializeElevenLabs()
        {
            AISystem system = EchoApp.GetSharedSystem<AISystem>();

            if (system != null)
            {
                string key = _user.organization_content.elevenLabsKey;

                system.InitializeElevenLabsAsync(key, result =>
                {
                    if (result.success)
                        OnSuccess();
                    else
                        OnFailed(GetLocalizedString(AI_VOICE_INITIALIZE_ERROR_KEY));
                });
            }
            else
                OnFailed(GetLocalizedString(AI_VOICE_INITIALIZE_ERROR_KEY));
        }

        /// <summary>
        /// Voice data is downloaded, then loaded and saved from the downloaded JSON before success,
        /// in the same order as scenarios.
        /// </summary>
        protected void DownloadAIVoiceData()
        {
            AISystem system = EchoApp.GetSharedSystem<AISystem>();

            if (system != null)
            {
                system.DownloadVoiceData(_user, result =>
                {
                    if (result.success)
                    {
                        system.LoadAndSaveVoiceDataFromDownloadedJson(_user);
                        OnSuccess();
                    }
                    else
                        OnFailed(GetLocalizedString(AI_VOICE_DATA_ERROR_KEY));
                });
            }
            else
                OnFailed(GetLocalizedString(AI_VOICE_DATA_ERROR_KEY));
        }

        /// <summary>
        /// Fetches assistants for the scenarios already loaded in ScenarioSystem, so it relies on
        /// an earlier step having loaded them.
        /// </summary>
        protected void DownloadAIAssistantData()
        {
            AISystem aiSystem = EchoApp.GetSharedSystem<AISystem>();
            ScenarioSystem scenarioSystem = EchoApp.GetSharedSystem<ScenarioSystem>();

            if (aiSystem != null)
            {
                // Scenarios come from memory here, not from a new download; a null array fails
                // with the assistant error.
                ScenarioData[] scenarios = scenarioSystem.GetLoadedScenarios();

                if (scenarios != null)
                {
                    // Progress is forwarded as "resultCount/totalCount" until the update reports
                    // IsDone.
                    aiSystem.DownloadAssistantsForScenariosAsync(scenarios, update =>
                    {
                        if (update.IsDone)
                        {
                            if (update.success)
                                OnSuccess();
                            else
                                OnFailed(GetLocalizedString(AI_ASSISTANT_DATA_ERROR_KEY));
                        }
                        else
                            SignalSubOperationUpdate($"{update.resultCount}/{update.totalCount}");
                    });
                }
                else
                    OnFailed(GetLocalizedString(AI_ASSISTANT_DATA_ERROR_KEY));
            }
            else
                OnFailed(GetLocalizedString(AI_ASSISTANT_DATA_ERROR_KEY));
        }

        /// <summary>
        /// The public-AI steps reuse the organization helpers with ContentType.PUBLIC_AI and their
        /// own error keys.
        /// </summary>
        protected void DownloadPublicAIModelData()
        {
            DownloadModelData(ContentType.PUBLIC_AI, PUBLIC_AI_MODEL_ERROR_KEY);
        }

        protected void DownloadPublicAIInteractableData()
        {
            DownloadInteractableData(ContentType.PUBLIC_AI, PUBLIC_AI_INTERACTABLE_ERROR_KEY);
        }

        protected void DownloadPublicAIInteractableCreateData()
        {
            DownloadInteractableCreateData(ContentType.PUBLIC_AI, PUBLIC_AI_INTERACTABLE_CREATE_DATA_ERROR_KEY);
        }

        protected void DownloadPublicAIInteractableGroups()
        {
            DownloadInteractableGroups(ContentType.PUBLIC_AI, PUBLIC_AI_INTERACTABLE_GROUP_ERROR_KEY);
        }

        /// <summary>
        /// Account details come from AuthenticationSystem rather than a content system, as one
        /// result with no progress.
        /// </summary>
        protected void DownloadAccountDetails()
        {
            AuthenticationSystem system = EchoApp.GetSharedSystem<AuthenticationSystem>();

            if (system != null)
            {
                system.DownloadAccountDetails(_user, result =>
                {
                    if (result.success)
                        OnSuccess();
                    else
                        OnFailed(GetLocalizedString(ACCOUNT_DETAILS_ERROR_KEY));
                });
            }
            else
                OnFailed(GetLocalizedString(ACCOUNT_DETAILS_ERROR_KEY));
        }

        /// <summary>
        /// The type picks which content ModelSystem downloads, and errorKey picks the localized
        /// message a failure shows.
        /// </summary>
        private void DownloadModelData(ContentType type, string errorKey)
        {
            ModelSystem system = EchoApp.GetSharedSystem<ModelSystem>();

            if (system != null)
            {
                // Only the success flag is checked; nothing is loaded from the download
                // afterwards, unlike scenarios and voice data.
                system.DownloadModels(_user, type, result =>
                {
                    if (result.success)
                        OnSuccess();
                    else
                        OnFailed(GetLocalizedString(errorKey));
                });
            }
            else
                OnFailed(GetLocalizedString(errorKey));
        }

        /// <summary>
        /// Same shape as DownloadModelData, using InteractableSystem.DownloadInteractables.
        /// </summary>
        private void DownloadInteractableData(ContentType type, string errorKey)
        {
            InteractableSystem system = EchoApp.GetSharedSystem<InteractableSystem>();

            if (system != null)
            {
                system.DownloadInteractables(_user, type, result =>
                {
                    if (result.success)
                        OnSuccess();
                    else
                        OnFailed(GetLocalizedString(errorKey));
                });
            }
            else
                OnFailed(GetLocalizedString(errorKey));
        }

        /// <summary>
        /// Same shape as DownloadModelData, using InteractableSystem.DownloadCreateData.
        /// </summary>
        private void DownloadInteractableCreateData(ContentType type, string errorKey)
        {
            InteractableSystem system = EchoApp.GetSharedSystem<InteractableSystem>();

            if (system != null)
            {
                system.DownloadCreateData(_user, type, result =>
                {
                    if (result.success)
                        OnSuccess();
                    else
                        OnFailed(GetLocalizedString(errorKey));
                });
            }
            else
                OnFailed(GetLocalizedString(errorKey));
        }

        /// <summary>
        /// Same shape as DownloadModelData, using InteractableSystem.DownloadGroups.
        /// </summary>
        private void DownloadInteractableGroups(ContentType type, string errorKey)
        {
            InteractableSystem system = EchoApp.GetSharedSystem<InteractableSystem>();

            if (system != null)
            {
                system.DownloadGroups(_user, type, result =>
                {
                    if (result.success)
                        OnSuccess();
                    else
                        OnFailed(GetLocalizedString(errorKey));
                });
            }
            else
                OnFailed(GetLocalizedString(errorKey));
        }
    }
}
