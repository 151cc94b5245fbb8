/*
 * Registers the media downloads for the guide. Four steps always run: user images, interactable
 * images, model images and user videos. Public AI model and interactable images are added only
 * when the user has no public storage, is not an AI development account, and AI features are
 * enabled.
 */
using Echo.Shared.Api;

namespace Echo.Networking
{
    public class GuideMediaDownloadOperation : MediaDownloadOperation
    {
        public GuideMediaDownloadOperation(UserInOrganization user) : base(user)
        {
        }

        protected override void LoadSubOperations()
        {
            AddSubOperation(GetLocalizedString(DOWNLOADING_USER_UPLOADED_IMAGES_KEY), DownloadUserUploadedImages);
            AddSubOperation(GetLocalizedString(DOWNLOADING_INTERACTABLE_IMAGES_KEY), DownloadInteractableImages);
            AddSubOperation(GetLocalizedString(DOWNLOADING_MODEL_IMAGES_KEY), DownloadModelImages);
            AddSubOperation(GetLocalizedString(DOWNLOADING_USER_UPLOADED_VIDEOS_KEY), DownloadUserUploadedVideos);

            // All three conditions must hold. Failing any one of them leaves just the four
            // organization media steps.
            if (!_user.UsesPublicStorage() && !_user.IsAIDevelopmentAccount() && EchoApp.CanUseAIFeatures())
            {
                AddSubOperation(GetLocalizedString(PUBLIC_AI_MODEL_OPERATION_KEY), DownloadPublicAIModelImages);
                AddSubOperation(GetLocalizedString(PUBLIC_AI_INTERACTABLE_OPERATION_KEY), DownloadPublicAIInteractableImages);
            }
        }
    }
}
