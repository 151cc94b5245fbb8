/*
 * Builds the Explore application's organisation data steps, including play-through data. It adds
 * one scenario step of its own that downloads scenarios with options built for the current user.
 */
using Echo.Platform.Systems;
using Echo.Scenario;
using OpenAI;
using UnityEngine;

namespace Echo.Networking
{
    /// <summary>
    /// Operation to stream in and load data from the organisation for Explore.
    /// </summary>
    public class ExploreOrganisationDataDownloadOperation : OrganisationDataDownloadOperation
    {
        #region Generated Public Methods
        /// <inheritdoc />
        public ExploreOrganisationDataDownloadOperation(UserInOrganization user) : base(user) { }
        #endregion

        /// <summary>
        /// There is no account-type branch; every user gets the same core steps, including
        /// interactable data.
        /// </summary>
        protected override void LoadSubOperations()
        {
            AddSubOperation(GetLocalizedString(MODEL_OPERATION_KEY), DownloadModelDataOfOrganization);
            AddSubOperation(GetLocalizedString(SCENARIO_OPERATION_KEY), DownloadScenariosForExplore);
            AddSubOperation(GetLocalizedString(INTERACTABLE_DATA_OPERATION_KEY), DownloadInteractableDataOfOrganization);
            // Only the Explore list includes the logbook step, which downloads play-through data.
            AddSubOperation(GetLocalizedString(LOGBOOK_OPERATION_KEY), DownloadPlayThroughData);
            AddSubOperation(GetLocalizedString(AI_VOICE_DATA_OPERATION_KEY), DownloadAIVoiceData);
            AddSubOperation(GetLocalizedString(AI_CHAT_INITIALIZE_OPERATION_KEY), InitializeOpenAI);
            AddSubOperation(GetLocalizedString(AI_VOICE_INITIALIZE_OPERATION_KEY), InitializeElevenLabs);
            AddSubOperation(GetLocalizedString(AI_ASSISTANT_DATA_OPERATION_KEY), DownloadAIAssistantData);

            //Load of the public content is for the organization user that is not the development account.
            if (_user.UsesPublicStorage()      == false    &&  
                _user.IsAIDevelopmentAccount() == false    &&
                EchoApp.CanUseAIFeatures()     == true)
            {
                // Explore fetches only public AI model and interactable data, and only when AI
                // features are enabled.
                AddSubOperation(GetLocalizedString(PUBLIC_AI_MODEL_OPERATION_KEY), DownloadPublicAIModelData);
                AddSubOperation(GetLocalizedString(PUBLIC_AI_INTERACTABLE_OPERATION_KEY), DownloadPublicAIInteractableData);
            }
        }

        /// <summary>
        /// Uses options built from the current user, whereas Create passes the default options.
        /// </summary>
        private void DownloadScenariosForExplore()
        {
            var options = ScenarioDownloadOptions.ForUser(_user);
            DownloadScenarios(options);
        }
    }
}
