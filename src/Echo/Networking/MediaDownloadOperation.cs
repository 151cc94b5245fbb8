/*
 * Base for media download operations that fetch images and videos for the current user. Subclasses
 * choose which protected download methods to register in LoadSubOperations. Each method looks up a
 * shared image or video file system and fails at once with its own localized error if none is
 * returned. Otherwise it starts a download for a fixed media type and reacts to status callbacks.
 * Unfinished statuses send a "done/total" progress text, and the finished status ends the
 * sub-operation through OnSuccess or OnFailed.
 */
using Echo.Shared.Api;

namespace Echo.Networking
{
    public abstract class MediaDownloadOperation : OperationBase
    {
        /// <summary>
        /// Localization key for the overall operation name, resolved by OperationName.
        /// </summary>
        private const string OPERATION_NAME_KEY = "echo_operation_media";

        /// <summary>
        /// Keys for the sub-operation labels that subclasses pass to AddSubOperation, one per
        /// download method.
        /// </summary>
        protected const string DOWNLOADING_USER_UPLOADED_IMAGES_KEY = "echo_operation_media_userimages";
        protected const string DOWNLOADING_INTERACTABLE_IMAGES_KEY = "echo_operation_media_interactableimages";
        protected const string DOWNLOADING_INTERACTABLE_GROUP_IMAGES_KEY = "echo_operation_media_interactablegroupimages";
        protected const string DOWNLOADING_MODEL_IMAGES_KEY = "echo_operation_media_modelimages";
        protected const string DOWNLOADING_USER_UPLOADED_VIDEOS_KEY = "echo_operation_media_uservideos";
        protected const string PUBLIC_AI_MODEL_OPERATION_KEY = "echo_operation_media_public_aimodelimages";
        protected const string PUBLIC_AI_INTERACTABLE_OPERATION_KEY = "echo_operation_media_public_aiinteractableimages";

        /// <summary>
        /// Error keys, each paired with one download method and passed to OnFailed when that
        /// download fails or cannot start.
        /// </summary>
        protected const string DOWNLOADING_USER_UPLOADED_IMAGES_ERROR_KEY = "echo_operation_media_userimages_error";
        protected const string DOWNLOADING_INTERACTABLE_IMAGES_ERROR_KEY = "echo_operation_media_interactableimages_error";
        protected const string DOWNLOADING_INTERACTABLE_GROUP_IMAGES_ERROR_KEY = "echo_operation_media_interactablegroupimages_error";
        protected const string DOWNLOADING_MODEL_IMAGES_ERROR_KEY = "echo_operation_media_modelimages_error";
        protected const string DOWNLOADING_USER_UPLOADED_VIDEOS_ERROR_KEY = "echo_operation_media_uservideos_error";
        protected const string PUBLIC_AI_MODEL_OPERATION_ERROR_KEY = "echo_operation_media_public_aimodelimages_error";
        protected const string PUBLIC_AI_INTERACTABLE_OPERATION_ERROR_KEY = "echo_operation_media_public_aiinteractableimages_error";

        /// <summary>
        /// Resolved through GetLocalizedString on every read, so the name follows the current
        /// localization.
        /// </summary>
        public override string OperationName => GetLocalizedString(OPERATION_NAME_KEY);

        /// <summary>
        /// Protected, so only subclasses construct it; the user is passed to the base and later
        /// read as _user.
        /// </summary>
        protected MediaDownloadOperation(UserInOrganization user) : base(user)
        {
        }

        /// <summary>
        /// Downloads the user-uploaded images of _user. It ends the sub-operation with OnSuccess or
        /// OnFailed from the callback, or with OnFailed right away when no image file system is
        /// available.
        /// </summary>
        protected void DownloadUserUploadedImages()
        {
            // A null result is treated as a failure below rather than an exception, so the
            // sub-operation still completes.
            ImageFileSystem imageFileSystem = EchoApp.GetSharedSystem<ImageFileSystem>(false);
            if (imageFileSystem != null)
            {
                // The callback handles both progress statuses and a final status. Only the final
                // one decides success or failure.
                imageFileSystem.DownloadImages(_user, ImageType.UserUploadedImage, status =>
                {
                    // Only a finished status reports an outcome. Every earlier status is forwarded
                    // as progress.
                    if (status.isDone)
                    {
                        if (status.result.success)
                        {
                            OnSuccess();
                        }
                        else
                        {
                            OnFailed(GetLocalizedString(DOWNLOADING_USER_UPLOADED_IMAGES_ERROR_KEY));
                        }
                    }
                    else
                    {
                        // For example, a status with resultCount 3 and totalCount 10 sends the
                        // text "3/10" as the sub-operation's update.
                        SignalSubOperationUpdate($"{status.resultCount}/{status.totalCount}");
                    }
                });
            }
            else
            {
                // Uses the same error key as a failed download, so both cases look the same to
                // whoever reads the failure message.
                OnFailed(GetLocalizedString(DOWNLOADING_USER_UPLOADED_IMAGES_ERROR_KEY));
            }
        }

        /// <summary>
        /// Same flow as DownloadUserUploadedImages, but for interactable images with their own
        /// error key.
        /// </summary>
        protected void DownloadInteractableImages()
        {
            ImageFileSystem imageFileSystem = EchoApp.GetSharedSystem<ImageFileSystem>(false);
            if (imageFileSystem != null)
            {
                imageFileSystem.DownloadImages(_user, ImageType.InteractableImage, status =>
                {
                    if (status.isDone)
                    {
                        if (status.result.success)
                        {
                            OnSuccess();
                        }
                        else
                        {
                            OnFailed(GetLocalizedString(DOWNLOADING_INTERACTABLE_IMAGES_ERROR_KEY));
                        }
                    }
                    else
                    {
                        SignalSubOperationUpdate($"{status.resultCount}/{status.totalCount}");
                    }
                });
            }
            else
            {
                OnFailed(GetLocalizedString(DOWNLOADING_INTERACTABLE_IMAGES_ERROR_KEY));
            }
        }

        /// <summary>
        /// Same flow for interactable group images, using the group image error key.
        /// </summary>
        protected void DownloadInteractableGroupImages()
        {
            ImageFileSystem imageFileSystem = EchoApp.GetSharedSystem<ImageFileSystem>(false);
            if (imageFileSystem != null)
            {
                imageFileSystem.DownloadImages(_user, ImageType.InteractableGroupImage, status =>
                {
                    if (status.isDone)
                    {
                        if (status.result.success)
                        {
                            OnSuccess();
                        }
                        else
                        {
                            OnFailed(GetLocalizedString(DOWNLOADING_INTERACTABLE_GROUP_IMAGES_ERROR_KEY));
                        }
                    }
                    else
                    {
                        SignalSubOperationUpdate($"{status.resultCount}/{status.totalCount}");
                    }
                });
            }
            else
            {
                OnFailed(GetLocalizedString(DOWNLOADING_INTERACTABLE_GROUP_IMAGES_ERROR_KEY));
            }
        }

        /// <summary>
        /// Same flow for model images, using the model image error key.
        /// </summary>
        protected void DownloadModelImages()
        {
            ImageFileSystem imageFileSystem = EchoApp.GetSharedSystem<ImageFileSystem>(false);
            if (imageFileSystem != null)
            {
                imageFileSystem.DownloadImages(_user, ImageType.ModelImage, status =>
                {
                    if (status.isDone)
                    {
                        if (status.result.success)
                        {
                            OnSuccess();
                        }
                        else
                        {
                            OnFailed(GetLocalizedString(DOWNLOADING_MODEL_IMAGES_ERROR_KEY));
                        }
                    }
                    else
                    {
                        SignalSubOperationUpdate($"{status.resultCount}/{status.totalCount}");
                    }
                });
            }
            else
            {
                OnFailed(GetLocalizedString(DOWNLOADING_MODEL_IMAGES_ERROR_KEY));
            }
        }

        /// <summary>
        /// Same flow as the image methods, but uses the shared video file system and downloads
        /// user-uploaded videos.
        /// </summary>
        protected void DownloadUserUploadedVideos()
        {
            // If the video system lookup returns null, the sub-operation fails immediately with
            // the video error key.
            VideoFileSystem videoFileSystem = EchoApp.GetSharedSystem<VideoFileSystem>(false);
            if (videoFileSystem != null)
            {
                videoFileSystem.DownloadVideos(_user, VideoType.UserUploadedVideo, status =>
                {
                    if (status.isDone)
                    {
                        if (status.result.success)
                        {
                            OnSuccess();
                        }
                        else
                        {
                            OnFailed(GetLocalizedString(DOWNLOADING_USER_UPLOADED_VIDEOS_ERROR_KEY));
                        }
                    }
                    else
                    {
                        SignalSubOperationUpdate($"{status.resultCount}/{status.totalCount}");
                    }
                });
            }
            else
            {
                OnFailed(GetLocalizedString(DOWNLOADING_USER_UPLOADED_VIDEOS_ERROR_KEY));
            }
        }

        /// <summary>
        /// Downloads public AI model images instead of the organization's own. It calls
        /// DownloadPublicImages with PublicContentType.AI and ImageType.ModelImage, then handles
        /// statuses the same way as the other methods.
        /// </summary>
        protected void DownloadPublicAIModelImages()
        {
            ImageFileSystem imageFileSystem = EchoApp.GetSharedSystem<ImageFileSystem>(false);
            if (imageFileSystem != null)
            {
                imageFileSystem.DownloadPublicImages(_user, PublicContentType.AI, ImageType.ModelImage, status =>
                {
                    if (status.isDone)
                    {
                        if (status.result.success)
                        {
                            OnSuccess();
                        }
                        else
                        {
                            OnFailed(GetLocalizedString(PUBLIC_AI_MODEL_OPERATION_ERROR_KEY));
                        }
                    }
                    else
                    {
                        SignalSubOperationUpdate($"{status.resultCount}/{status.totalCount}");
                    }
                });
            }
            else
            {
                OnFailed(GetLocalizedString(PUBLIC_AI_MODEL_OPERATION_ERROR_KEY));
            }
        }

        /// <summary>
        /// Same as DownloadPublicAIModelImages, but for public AI interactable images with their
        /// own error key.
        /// </summary>
        protected void DownloadPublicAIInteractableImages()
        {
            ImageFileSystem imageFileSystem = EchoApp.GetSharedSystem<ImageFileSystem>(false);
            if (imageFileSystem != null)
            {
                imageFileSystem.DownloadPublicImages(_user, PublicContentType.AI, ImageType.InteractableImage, status =>
                {
                    if (status.isDone)
                    {
                        if (status.result.success)
                        {
                            OnSuccess();
                        }
                        else
                        {
                            OnFailed(GetLocalizedString(PUBLIC_AI_INTERACTABLE_OPERATION_ERROR_KEY));
                        }
                    }
                    else
                    {
                        SignalSubOperationUpdate($"{status.resultCount}/{status.totalCount}");
                    }
                });
            }
            else
            {
                OnFailed(GetLocalizedString(PUBLIC_AI_INTERACTABLE_OPERATION_ERROR_KEY));
            }
        }
    }
}
