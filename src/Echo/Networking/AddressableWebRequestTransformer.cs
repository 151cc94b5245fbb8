/*
 * Chooses the storage SAS token for web requests based on which Echo application is running and,
 * in Explore, on the kind of user. Each branch reads the token from that application's static
 * authentication or multiplayer state.
 */
using Echo.Shared.Api;
using UnityEngine;

namespace Echo.Networking
{
    /// <summary>
    /// A web request transformer for addressable content operations.
    /// </summary>
    public static class AddressableWebRequestTransformer
    {
        /// <summary>
        /// Gets the SAS token for the appropriate user type.
        /// </summary>
        /// <returns>The appropriate sas token.</returns>
        public static string GetSasTokenForApp()
        {
            // Reads the application type once; every branch below returns early except UNKNOWN,
            // NONE and the default cases.
            var application = EchoApp.GetAppType();

            switch (application)
            {
                // An unset application type only logs a warning and then falls through to the
                // empty string returned at the end.
                case EchoAppType.UNKNOWN:
                    Debug.LogWarning("No application type set for the current application.");
                    break;

                case EchoAppType.GUIDE:
                    return EchoGuide.authentication.currentUser.blob_storage_sas_token;

                case EchoAppType.EXPLORE:
                    // In Explore, guests use the catalog token shared through multiplayer, while
                    // registered users use the token on their own account.
                    var exploreType = EchoExplore.UserType;

                    switch (exploreType)
                    {
                        case ExploreUserType.NONE:
                            return string.Empty;

                        case ExploreUserType.GUEST:
                            return EchoExplore.multiplayer.SharedAddressableInfo.catalogStorageSasToken;

                        case ExploreUserType.REGISTERED:
                            return EchoExplore.authentication.currentUser.blob_storage_sas_token;

                        default:
                            return string.Empty;
                    }

                    break;

                case EchoAppType.CREATE:
                    return EchoCreate.authentication.currentUser.blob_storage_sas_token;

                case EchoAppType.MYECHO:
                    return MyEcho.authentication.currentUser.blob_storage_sas_token;
            }

            // Reached for UNKNOWN and for any application type not listed above, so callers get an
            // empty token instead of null.
            return string.Empty;
        }
    }
}
