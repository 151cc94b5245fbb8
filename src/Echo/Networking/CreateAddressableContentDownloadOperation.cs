/*
 * Builds the Create application's addressable step list, which loads only AI character settings,
 * AI preview settings and environment preview settings.
 */
namespace Echo.Networking
{
    public class CreateAddressableContentDownloadOperation : AddressableContentLoadOperation
    {
        #region Generated Public Methods
        /// <inheritdoc />
        public CreateAddressableContentDownloadOperation(UserInOrganization user) : base(user) { }
        #endregion

        /// <summary>
        /// Registers three settings steps for every user, with no account checks, titled with the
        /// protected keys of the base class.
        /// </summary>
        protected override void LoadSubOperations()
        {
            AddSubOperation(GetLocalizedString(AI_CHARACTER_SETTINGS_OPERATION_KEY), LoadPublicAICharacterSettings);
            AddSubOperation(GetLocalizedString(AI_CHARACTER_PREVIEW_SETTINGS_OPERATION_KEY), LoadPublicAICharacterPreviewSettings);
            AddSubOperation(GetLocalizedString(ENVIRONMENT_PREVIEW_SETTINGS_OPERATION_KEY), LoadPublicEnvironmentPreviewSettings);
        }
    }
}
