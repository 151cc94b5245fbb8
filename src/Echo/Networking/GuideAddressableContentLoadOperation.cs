/*
 * Builds the guide content steps in the same way as the download variant, but starts with loading
 * organization content instead of downloading it. For example, a non-public-storage AI development
 * account with AI features on gets two steps: organization content load and AI character settings.
 * With AI features off and no public storage, only the organization content load is registered.
 */
using Echo.AI;

namespace Echo.Networking
{
    public class GuideAddressableContentLoadOperation : AddressableContentLoadOperation
    {
        public GuideAddressableContentLoadOperation(UserInOrganization user) : base(user)
        {

        }

        protected override void LoadSubOperations()
        {
            AddSubOperation(GetLocalizedString(ORGANIZATION_CONTENT_LOAD_KEY), LoadOrganizationContent);

            if (!_user.UsesPublicStorage() && EchoApp.CanUseAIFeatures())
            {
                if (!_user.IsAIDevelopmentAccount())
                {
                    AddSubOperation(GetLocalizedString(DEFAULT_AI_CONTENT_DOWNLOAD_KEY), DownloadPublicAIContent);
                }

                AddSubOperation(GetLocalizedString(AI_CHARACTER_SETTINGS_OPERATION_KEY), LoadPublicAICharacterSettings);
            }
            else if (_user.UsesPublicStorage())
            {
                AddSubOperation(GetLocalizedString(AI_CHARACTER_SETTINGS_OPERATION_KEY), LoadPublicAICharacterSettings);
            }
        }
    }
}
