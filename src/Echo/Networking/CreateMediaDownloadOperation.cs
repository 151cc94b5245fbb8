/*
 * Builds the Create application's media download steps: user, interactable, group, model and video
 * media for every user, plus public AI media for some accounts only.
 */
namespace Echo.Networking
{
    /// <summary>
    /// Media download operation for Create.
    /// </summary>
    public class CreateMediaDownloadOperation : MediaDownloadOperation
    {
        #region Generated Public Methods
        /// <inheritdoc />
        public CreateMediaDownloadOperation(UserInOrganization user) : base(user) { }
        #endregion

        /// <summary>
        /// Unlike the Explore version, this list includes interactable group images and does not
        /// check whether AI features are enabled.
        /// </summary>
        protected override void LoadSubOperations()
        {
            AddSubOperation(GetLocalizedString(DOWNLOADING_USER_UPLOADED_IMAGES_KEY),       DownloadUserUploadedImages);
            AddSubOperation(GetLocalizedString(DOWNLOADING_INTERACTABLE_IMAGES_KEY),        DownloadInteractableImages);
            AddSubOperation(GetLocalizedString(DOWNLOADING_INTERACTABLE_GROUP_IMAGES_KEY), DownloadInteractableGroupImages);
            AddSubOperation(GetLocalizedString(DOWNLOADING_MODEL_IMAGES_KEY),               DownloadModelImages);
            AddSubOperation(GetLocalizedString(DOWNLOADING_USER_UPLOADED_VIDEOS_KEY),       DownloadUserUploadedVideos);

            //Load of the public content is for the organization user that is not the development account.
            if (_user.UsesPublicStorage() == false && _user.IsAIDevelopmentAccount() == false)
            {
                // Public AI model and interactable images are added only for users outside public
                // storage who are not the AI development account.
                AddSubOperation(GetLocalizedString(PUBLIC_AI_MODEL_OPERATION_KEY), DownloadPublicAIModelImages);
                AddSubOperation(GetLocalizedString(PUBLIC_AI_INTERACTABLE_OPERATION_KEY), DownloadPublicAIInteractableImages);
            }
        }
    }
}
