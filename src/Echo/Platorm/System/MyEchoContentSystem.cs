using Echo.Networking;

namespace Echo.Platorm.System
{
    /// <summary>
    /// a custom content system for organisational users
    /// </summary>
    public class MyEchoContentSystem : ContentSystem
    {
        /// <summary>
        /// Builds one operation that groups the organisation data, media and addressable content
        /// downloads for this user, added in that order.
        /// </summary>
        public override ContentLoadOperation DownloadOrganisationData(UserInOrganization user)
        {
            ContentLoadOperation operation = new();

            //download the organisation data
            operation.AddOperation(new MyEchoOrganisationDataDownloadOperation(user));
            //download organisation media
            operation.AddOperation(new MyEchoMediaDownloadOperation(user));

            //download the addressable content
            operation.AddOperation(new MyEchoAddressableContentDownloadOperation(user));
            return operation;
        }
    }
}
