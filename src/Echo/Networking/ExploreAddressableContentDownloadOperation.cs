using Echo.Platform.Systems;

namespace Echo.Networking
{
    /// <inheritdoc />
    public class ExploreAddressableContentDownloadOperation : AddressableContentLoadOperation
    {
        #region Generated Public Methods
        /// <inheritdoc />
        public ExploreAddressableContentDownloadOperation(UserInOrganization user) : base(user) { }
        #endregion

        protected override void LoadSubOperations()
        {
            AddSubOperation(GetLocalizedString(ORGANIZATION_CONTENT_DOWNLOAD_KEY), DownloadOrganizationContent);

            //For organisation users, no public content should be there.
            if (_user.UsesPublicStorage() == false && EchoApp.CanUseAIFeatures() == true)
            {
                //By default, organisation accounts will have access to the same default AI. However, since they will also use the development account when developing, we don't want to allow clashes in AI. Therefore, the development account won't download dummy content.
                if (_user.IsAIDevelopmentAccount() == false)
                {
                    AddSubOperation(GetLocalizedString(DEFAULT_AI_CONTENT_DOWNLOAD_KEY), DownloadPublicAIContent);
                }

                AddSubOperation(GetLocalizedString(AI_CHARACTER_SETTINGS_OPERATION_KEY), LoadPublicAICharacterSettings);
            }
            else if(_user.UsesPublicStorage())
            {
                //In the case of the preview build for MWC

                AddSubOperation(GetLocalizedString(AI_CHARACTER_SETTINGS_OPERATION_KEY), LoadPublicAICharacterSettings);
            }
        }
    }
}
