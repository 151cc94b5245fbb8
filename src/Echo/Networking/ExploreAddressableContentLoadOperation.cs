/*
 * Builds the Explore application's addressable load steps: organization content for everyone, then
 * AI content and settings according to the user's storage type and AI access.
 */
using Echo.Platform.Systems;

namespace Echo.Networking
{
    /// <inheritdoc />
    public class ExploreAddressableContentLoadOperation : AddressableContentLoadOperation
    {
        #region Generated Public Methods
        /// <inheritdoc />
        public ExploreAddressableContentLoadOperation(UserInOrganization user) : base(user) { }
        #endregion

        /// <summary>
        /// Public-storage users get only AI character settings. Other users get public AI content
        /// and settings only when AI features are enabled. When neither applies, only organization
        /// content is loaded.
        /// </summary>
        protected override void LoadSubOperations()
        {
            AddSubOperation(GetLocalizedString(ORGANIZATION_CONTENT_LOAD_KEY), LoadOrganizationContent);

            //For organisation users, no public content should be there.
            if (_user.UsesPublicStorage() == false && EchoApp.CanUseAIFeatures() == true)
            {
                // The AI development account skips loading the default public AI content but still
                // loads character settings.
                if (_user.IsAIDevelopmentAccount() == false)
                {
                    AddSubOperation(GetLocalizedString(DEFAULT_AI_CONTENT_LOAD_KEY), LoadPublicAIContent);
                }

                // Added even for the development account, as long as it does not use public
                // storage and AI features are enabled.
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
