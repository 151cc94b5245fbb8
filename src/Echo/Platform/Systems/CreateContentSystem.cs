/*
 * Builds the create app's organisation download as one ContentLoadOperation holding organisation
 * data, media and addressable content steps for the user, added in that order.
 */
using Echo.Networking;

namespace Echo.Platform.Systems
{
    public class CreateContentSystem : ContentSystem
    {
        public override ContentLoadOperation DownloadOrganisationData(UserInOrganization user)
        {
            var operation = new ContentLoadOperation();
            operation.AddOperation(new CreateOrganisationDataDownloadOperation(user));
            operation.AddOperation(new CreateMediaDownloadOperation(user));
            operation.AddOperation(new CreateAddressableContentDownloadOperation(user));
            return operation;
        }
    }    
}
