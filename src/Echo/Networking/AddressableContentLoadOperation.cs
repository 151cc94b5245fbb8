/*
 * Defines the shared base for queueable operations that download or load addressable content and
 * AI or environment settings for one user. Each protected step method gets a shared system from
 * EchoApp, or uses AddressableContentManager, and starts the asynchronous work. It then turns the
 * returned RequestResult into OnSuccess or OnFailed, passing a localized error message. If the
 * system is missing, the step fails at once with the same message. Subclasses register these steps
 * in LoadSubOperations. Steps that pass OnDownloadUpdate also report byte progress and percentage
 * while they run.
 */
using Echo.Platform.Systems;
using Echo.Shared.Api;
using OpenUtility.Data;
using OpenUtility.Data.Addressable;
using UnityEngine;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace Echo.Networking
{
    /// <summary>
    /// Operation (queueable) for the downloading or loading of addressable content.
    /// </summary>
    public abstract class AddressableContentLoadOperation : OperationBase
    {
        #region Generated Members

        /// <summary>
        /// The name is looked up in the string table on every read, so it follows whatever table
        /// the operation was localized with.
        /// </summary>
        public override string OperationName  => GetLocalizedString(OPERATION_NAME_KEY);

        #endregion

        private const string OPERATION_NAME_KEY = "echo_operation_addressables";

        /// <summary>
        /// Protected keys are sub-operation titles that subclasses pass to AddSubOperation; each
        /// private error key is used only inside this class for the matching failure message.
        /// </summary>
        protected const string ORGANIZATION_CONTENT_DOWNLOAD_KEY = "echo_operation_addressables_content_download";
        private const   string ORGANIZATION_CONTENT_DOWNLOAD_ERROR_KEY = "echo_operation_addressables_content_download_error";

        protected const string ORGANIZATION_CONTENT_LOAD_KEY = "echo_operation_addressables_content_load";
        private const   string ORGANIZATION_CONTENT_LOAD_ERROR_KEY = "echo_operation_addressables_content_load_error";

        protected const string DEFAULT_AI_CONTENT_DOWNLOAD_KEY = "echo_operation_default_ai_character_content_download";
        private const   string DEFAULT_AI_CONTENT_DOWNLOAD_ERROR_KEY = "echo_operation_default_ai_character_content_download_error";

        protected const string DEFAULT_AI_CONTENT_LOAD_KEY = "echo_operation_default_ai_character_content_load";
        private const   string DEFAULT_AI_CONTENT_LOAD_ERROR_KEY = "echo_operation_default_ai_character_content_load_error";

        protected const string AI_CHARACTER_SETTINGS_OPERATION_KEY = "echo_operation_ai_character_settings";
        private const   string AI_CHARACTER_SETTINGS_ERROR_KEY = "echo_operation_ai_character_settings_error";

        protected const string AI_CHARACTER_PREVIEW_SETTINGS_OPERATION_KEY = "echo_operation_ai_character_preview_settings";
        private const   string AI_CHARACTER_PREVIEW_SETTINGS_ERROR_KEY = "echo_operation_ai_character_preview_settings_error";

        protected const string ENVIRONMENT_PREVIEW_SETTINGS_OPERATION_KEY = "echo_operation_environment_preview_settings";
        private const   string ENVIRONMENT_PREVIEW_SETTINGS_ERROR_KEY = "echo_operation_environment_preview_settings_error";

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="user">The user.</param>
        protected AddressableContentLoadOperation(UserInOrganization user) : base(user) { }

        /// <summary>
        /// Downloads the given keys.
        /// </summary>
        /// <param name="keys">The keys to download.</param>
        protected void DownloadContent(System.Collections.IEnumerable keys)
        {
            // Translates the manager's asynchronous result into this operation's success or
            // failure; the same error key covers every failure reason.
            System.Action<OpenUtility.Data.RequestResult> responseHandler = (result) =>
            {
                if (result.success == true)
                {
                    OnSuccess();
                }
                else
                {
                    OnFailed(GetLocalizedString(ORGANIZATION_CONTENT_DOWNLOAD_ERROR_KEY));
                }

                return;
            };

            // A false return means the download was not started, so no result from the response
            // handler can be relied on to end this step.
            var downloadAttempt = AddressableContentManager.DownloadContent(keys, responseHandler, OnDownloadUpdate);

            if (downloadAttempt == true) return; //If the download attempt was successful, early out here.

            // Fails the step when the download could not be started, using the same message as an
            // asynchronous failure.
            OnFailed(GetLocalizedString(ORGANIZATION_CONTENT_DOWNLOAD_ERROR_KEY));
        }

        /// <summary>
        /// Downloads all of the organization content (sync, async). 
        /// </summary>
        protected void DownloadOrganizationContent()
        {
            // Null when no AddressableContentSystem is registered; that case is handled by the
            // else branch below.
            var system = EchoApp.GetSharedSystem<AddressableContentSystem>();

            if (system != null)
            {
                var downloadResponseHandler = new System.Action<OpenUtility.Data.RequestResult>((result) =>
                {
                    if (result.success == true)
                    {
                        OnSuccess();
                    }
                    else
                    {
                        OnFailed(GetLocalizedString(ORGANIZATION_CONTENT_DOWNLOAD_ERROR_KEY));
                    }

                    return;
                });

                // Passing OnDownloadUpdate makes byte progress appear as the sub-operation status
                // while organization content downloads.
                system.DownloadContent(_user, downloadResponseHandler, OnDownloadUpdate);
            }
            else
            {
                OnFailed(GetLocalizedString(ORGANIZATION_CONTENT_DOWNLOAD_ERROR_KEY));
            }
        }

        /// <summary>
        /// Loads all of the organization content.
        /// </summary>
        protected void LoadOrganizationContent()
        {
            var system = EchoApp.GetSharedSystem<AddressableContentSystem>();

            if (system != null)
            {
                // Makes the same DownloadContent call as the download step but passes no progress
                // callback, so no byte progress is shown; failures use the load error key instead.
                System.Action<OpenUtility.Data.RequestResult> downloadResponseHandler = (result) =>
                {
                    if (result.success == true)
                    {
                        OnSuccess();
                    }
                    else
                    {
                        OnFailed(GetLocalizedString(ORGANIZATION_CONTENT_LOAD_ERROR_KEY));
                    }

                    return;
                };

                //We only load.
                system.DownloadContent(_user, downloadResponseHandler);
            }
            else
            {
                OnFailed(GetLocalizedString(ORGANIZATION_CONTENT_LOAD_ERROR_KEY));
            }
        }

        /// <summary>
        /// Downloads all of the default AI content.
        /// </summary>
        protected void DownloadPublicAIContent()
        {
            var system = EchoApp.GetSharedSystem<AddressableContentSystem>();

            if (system != null)
            {
                // Requests only the AI category of public content for this user, with the progress
                // callback attached.
                system.DownloadPublicContent(PublicContentType.AI, _user, ((result) =>
                                                                           {
                                                                               if (result.success == true)
                                                                               {
                                                                                   OnSuccess();
                                                                               }
                                                                               else
                                                                               {
                                                                                   OnFailed(GetLocalizedString(DEFAULT_AI_CONTENT_DOWNLOAD_ERROR_KEY));
                                                                               }

                                                                               return;
                                                                           }), OnDownloadUpdate);
            }
            else
            {
                OnFailed(GetLocalizedString(DEFAULT_AI_CONTENT_DOWNLOAD_ERROR_KEY));
            }
        }

        /// <summary>
        /// Loads all of the default AI content.
        /// </summary>
        protected void LoadPublicAIContent()
        {
            var system = EchoApp.GetSharedSystem<AddressableContentSystem>();

            if (system != null)
            {
                // Same request as DownloadPublicAIContent but without progress reporting, and
                // failures use the load error key.
                system.DownloadPublicContent(PublicContentType.AI, _user, ((result) =>
                                                                           {
                                                                               if (result.success == true)
                                                                               {
                                                                                   OnSuccess();
                                                                               }
                                                                               else
                                                                               {
                                                                                   OnFailed(GetLocalizedString(DEFAULT_AI_CONTENT_LOAD_ERROR_KEY));
                                                                               }

                                                                               return;
                                                                           }));
            }
            else
            {
                OnFailed(GetLocalizedString(DEFAULT_AI_CONTENT_LOAD_ERROR_KEY));
            }
        }

        /// <summary>
        /// Loads all of the public AI Character Settings.
        /// </summary>
        protected void LoadPublicAICharacterPreviewSettings()
        {
            // Preview settings come from AISystem, not the content system, so this step depends on
            // a different shared system being registered.
            var system = EchoApp.GetSharedSystem<AISystem>();

            if (system != null)
            {
                system.LoadAICharacterPreviewSettings(_user, (result) =>
                {
                    if (result.success == true)
                    {
                        OnSuccess();
                    }
                    else
                    {
                        OnFailed(GetLocalizedString(AI_CHARACTER_PREVIEW_SETTINGS_ERROR_KEY));
                    }

                    return;
                }, OnDownloadUpdate);
            }
            else
            {
                OnFailed(GetLocalizedString(AI_CHARACTER_PREVIEW_SETTINGS_ERROR_KEY));
            }
        }

        /// <summary>
        /// Loads all of the public AI Character Settings.
        /// </summary>
        protected void LoadPublicAICharacterSettings()
        {
            var system = EchoApp.GetSharedSystem<AISystem>();

            if (system != null)
            {
                // Loads the full AI character settings; it uses the same success and failure
                // pattern as the preview step but has its own error key.
                system.LoadAICharacterSettings(_user, (result) =>
                                                       {
                                                           if (result.success == true)
                                                           {
                                                               OnSuccess();
                                                           }
                                                           else
                                                           {
                                                               OnFailed(GetLocalizedString(AI_CHARACTER_SETTINGS_ERROR_KEY));
                                                           }

                                                           return;
                                                       }, OnDownloadUpdate);
            }
            else
            {
                OnFailed(GetLocalizedString(AI_CHARACTER_SETTINGS_ERROR_KEY));
            }
        }

        /// <summary>
        /// Loads all of the public Environment Settings for the user.
        /// </summary>
        protected void LoadPublicEnvironmentPreviewSettings()
        {
            // Environment preview settings are served by ModelSystem; byte progress is still
            // routed through OnDownloadUpdate.
            var system = EchoApp.GetSharedSystem<ModelSystem>();

            if (system != null)
            {
                system.LoadEnvironmentPreviewSettings(_user, (result) =>
                {
                    if (result.success == true)
                    {
                        OnSuccess();
                    }
                    else
                    {
                        OnFailed(GetLocalizedString(ENVIRONMENT_PREVIEW_SETTINGS_ERROR_KEY));
                    }

                    return;
                }, OnDownloadUpdate);
            }
            else
            {
                OnFailed(GetLocalizedString(ENVIRONMENT_PREVIEW_SETTINGS_ERROR_KEY));
            }
        }

        /// <summary>
        /// Callback for when we have received an update on the download.
        /// </summary>
        /// <param name="download">Information about the download.</param>
        private void OnDownloadUpdate(DownloadStatus download)
        {
            // Finished updates are ignored here; completion is reported only by the response
            // handler, which calls OnSuccess or OnFailed.
            if (download.IsDone == true)
            {
                return;
            }

            // A zero total means the size is not known yet, so nothing is shown rather than "0.00
            // / 0.00 MB".
            if (download.TotalBytes == 0)
            {
                return;
            }

            // Converts bytes to megabytes by dividing by 1024 twice; for example, 5,242,880 total
            // and 2,621,440 downloaded produce "2.50 / 5.00 MB".
            var totalMB      = (download.TotalBytes / 1024f) / 1024f;
            var currentBytes = (download.DownloadedBytes / 1024f) / 1024f;
            var assetInfo    = string.Format("{0:F2} / {1:F2} MB", currentBytes, totalMB);
            SignalSubOperationUpdate(assetInfo);

            // The percentage is taken straight from DownloadStatus rather than worked out from the
            // byte counts above.
            var percentageComplete = download.Percent;
            SignalPercentageChange(percentageComplete);
        }
    }
}
