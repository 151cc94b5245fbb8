/*
 * Builds the list of content steps for the guide download flow. Organization content download is
 * always added first. The AI steps depend on two checks: the user's public storage flag and the
 * app's AI feature flag. For example, a user on public storage gets two steps, organization
 * content and AI character settings, even if AI features are off. A user without public storage
 * gets AI steps only when AI features are on.
 */
using Echo.AI;

namespace Echo.Networking
{
    public class GuideAddressableContentDownloadOperation : AddressableContentLoadOperation
    {
        public GuideAddressableContentDownloadOperation(UserInOrganization user) : base(user)
        {
        }

        protected override void LoadSubOperations()
        {
            AddSubOperation(GetLocalizedString(ORGANIZATION_CONTENT_DOWNLOAD_KEY), DownloadOrganizationContent);

            if (!_user.UsesPublicStorage() && EchoApp.CanUseAIFeatures())
            {
                if (!_user.IsAIDevelopmentAccount())
                {
                    // The default public AI content is downloaded only for non-development
                    // accounts. Development accounts still reach the character settings step
                    // below.
                    AddSubOperation(GetLocalizedString(DEFAULT_AI_CONTENT_DOWNLOAD_KEY), DownloadPublicAIContent);
                }

                AddSubOperation(GetLocalizedString(AI_CHARACTER_SETTINGS_OPERATION_KEY), LoadPublicAICharacterSettings);
            }
            else if (_user.UsesPublicStorage())
            {
                // Users on public storage also get character settings, but never the default AI
                // content download, and regardless of the AI feature flag.
                AddSubOperation(GetLocalizedString(AI_CHARACTER_SETTINGS_OPERATION_KEY), LoadPublicAICharacterSettings);
            }
        }
    }
}
