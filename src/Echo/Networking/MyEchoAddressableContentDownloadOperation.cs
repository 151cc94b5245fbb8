
/*
 * Registers three public settings loads for My Echo: AI character settings, AI character preview
 * settings and environment preview settings. They are added unconditionally, with no storage,
 * account or AI feature checks, unlike the guide variants.
 */
namespace Echo.Networking
{
    public class MyEchoAddressableContentDownloadOperation : AddressableContentLoadOperation
    {
        public MyEchoAddressableContentDownloadOperation(UserInOrganization user) : base(user)
        {
        }

        protected override void LoadSubOperations()
        {
            AddSubOperation(GetLocalizedString(AI_CHARACTER_SETTINGS_OPERATION_KEY), LoadPublicAICharacterSettings);
            AddSubOperation(GetLocalizedString(AI_CHARACTER_PREVIEW_SETTINGS_OPERATION_KEY), LoadPublicAICharacterPreviewSettings);
            AddSubOperation(GetLocalizedString(ENVIRONMENT_PREVIEW_SETTINGS_OPERATION_KEY), LoadPublicEnvironmentPreviewSettings);
        }
    }
}
