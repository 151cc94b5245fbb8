using System;
using Echo.Networking;

namespace Echo
{
    /// <summary>
    /// The signed-in user with the organisation details, storage and api access that the platform gave for it.
    /// Individual and team accounts keep their content in the public storage, under an organisation named
    /// "individual..." or "team..."; an AI development account works directly in the public storage.
    /// </summary>
    [Serializable]
    public class UserInOrganization
    {
        private const string INDIVIDUAL_ORGANIZATION_PREFIX = "individual";
        private const string TEAM_ORGANIZATION_PREFIX = "team";

        public string id;
        public string name;
        public string email;
        public string username;
        public string usertype;
        public string language;
        public string licensetype;
        public bool change_password_on_login;
        public string organization;
        public string storage;
        public string database_name;
        public string database_user;
        public string database_password;
        public string api_url;
        public string streaming_api_url;
        public string api_access_token;
        public string blob_storage_url;
        public string blob_storage_sas_token;
        public int max_daily_ai_interactions;
        public OrganizationContent organization_content;

        /// <summary>
        /// A user who is not signed in; the organisation's details come from the session it joins.
        /// </summary>
        public static UserInOrganization Guest()
        {
            return new UserInOrganization
            {
                organization_content = OrganizationContent.Default
            };
        }

        public UserInOrganization SetProperties(DatabaseConnectionParameters parameters)
        {
            database_name = parameters.database_name;
            database_user = parameters.database_user;
            database_password = parameters.database_password;
            licensetype = parameters.database_environment;
            username = parameters.user_login;
            return this;
        }

        public UserInOrganization SetProperties(FileContentInfo fileInfo)
        {
            organization = fileInfo.organization;
            storage = fileInfo.fileStorageName;
            blob_storage_sas_token = fileInfo.fileStorageSasToken;
            licensetype = fileInfo.fileStorageEnvironment;
            blob_storage_url = fileInfo.fileStorageUrl;
            api_url = fileInfo.apiUrl;
            streaming_api_url = fileInfo.streamingApiUrl;
            api_access_token = fileInfo.apiAccessToken;
            return this;
        }

        public bool UsesPublicStorage()
        {
            return storage == ContentSystem.PUBLIC_STORAGE_NAME;
        }

        public bool IsIndividualAccount()
        {
            return UsesPublicStorage() && HasOrganizationPrefix(INDIVIDUAL_ORGANIZATION_PREFIX);
        }

        public bool IsTeamAccount()
        {
            return UsesPublicStorage() && HasOrganizationPrefix(TEAM_ORGANIZATION_PREFIX);
        }

        public bool IsAIDevelopmentAccount()
        {
            return UsesPublicStorage() && !IsIndividualAccount() && !IsTeamAccount();
        }

        private bool HasOrganizationPrefix(string prefix)
        {
            return organization != null && organization.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
        }
    }
}
