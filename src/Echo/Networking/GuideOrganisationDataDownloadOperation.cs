
/*
 * Registers the guide's organisation data downloads: models, scenarios and interactable data,
 * followed by AI steps when AI features are enabled. The AI steps are voice data, chat
 * initialization, voice initialization and assistant data. Public AI model and interactable data
 * come last, for users without public storage who are not AI development accounts. For example,
 * with AI on, a public storage user gets seven steps and a regular non-public user gets nine.
 */
namespace Echo.Networking
{
    public class GuideOrganisationDataDownloadOperation : OrganisationDataDownloadOperation
    {
        public GuideOrganisationDataDownloadOperation(UserInOrganization user) : base(user)
        {
        }

        protected override void LoadSubOperations()
        {
            AddSubOperation(GetLocalizedString(MODEL_OPERATION_KEY), DownloadModelDataOfOrganization);
            AddSubOperation(GetLocalizedString(SCENARIO_OPERATION_KEY), DownloadScenarioForGuide);
            AddSubOperation(GetLocalizedString(INTERACTABLE_DATA_OPERATION_KEY), DownloadInteractableDataOfOrganization);

            // Returning here skips every AI step, leaving only the three organisation data
            // downloads.
            if (!EchoApp.CanUseAIFeatures())
            {
                return;
            }

            AddSubOperation(GetLocalizedString(AI_VOICE_DATA_OPERATION_KEY), DownloadAIVoiceData);
            AddSubOperation(GetLocalizedString(AI_CHAT_INITIALIZE_OPERATION_KEY), InitializeOpenAI);
            AddSubOperation(GetLocalizedString(AI_VOICE_INITIALIZE_OPERATION_KEY), InitializeElevenLabs);
            AddSubOperation(GetLocalizedString(AI_ASSISTANT_DATA_OPERATION_KEY), DownloadAIAssistantData);

            if (!_user.UsesPublicStorage() && !_user.IsAIDevelopmentAccount())
            {
                AddSubOperation(GetLocalizedString(PUBLIC_AI_MODEL_OPERATION_KEY), DownloadPublicAIModelData);
                AddSubOperation(GetLocalizedString(PUBLIC_AI_INTERACTABLE_OPERATION_KEY), DownloadPublicAIInteractableData);
            }
        }

        /// <summary>
        /// Builds scenario download options from the current user and hands them to the shared
        /// DownloadScenarios routine.
        /// </summary>
        private void DownloadScenarioForGuide()
        {
            ScenarioDownloadOptions options = ScenarioDownloadOptions.ForUser(_user);
            DownloadScenarios(options);
        }
    }
}
