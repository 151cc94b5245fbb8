using Echo.Generation;
using Utilities.Extensions;

namespace Echo
{
    /// <summary>
    /// Defines the options used when querying for scenario metadata.
    /// </summary>
    public struct ScenarioDownloadOptions
    {
        public bool publishedOnly;


        /// <summary>
        /// Has no initializer, so publishedOnly starts as false.
        /// </summary>
        public static ScenarioDownloadOptions Default;



        ///////////////////////////
        // Static Initializers   //
        ///////////////////////////
        public static ScenarioDownloadOptions ForUser(UserInOrganization user)
        {
            // Only a Prod license type limits results to published scenarios; any other value,
            // including null, leaves publishedOnly false.
            return new ScenarioDownloadOptions
            {
                publishedOnly = user.licensetype == (string)UserLicenseType.Prod
            };
        }
    }
}
