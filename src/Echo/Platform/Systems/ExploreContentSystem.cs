/*
 * Shapes the explore app's content pipeline by overriding the four ContentSystem builders, each
 * returning a ContentLoadOperation that groups download or load steps for one user.
 */
using Echo.Networking;

namespace Echo.Platform.Systems
{
    public class ExploreContentSystem: ContentSystem
    {
        public override ContentLoadOperation DownloadOrganisationData(UserInOrganization user)
        {
            // Starts from an empty operation instead of calling base, so only the explore
            // organisation-data and media steps are queued, in that order.
            var operation = new ContentLoadOperation();
            operation.AddOperation(new ExploreOrganisationDataDownloadOperation(user));
            operation.AddOperation(new ExploreMediaDownloadOperation(user));
            return operation;
        }

        public override ContentLoadOperation LoadOrganisationData(UserInOrganization user)
        {
            var operation = new ContentLoadOperation();
            operation.AddOperation(new ExploreOrganisationDataLoadOperation(user));
            return operation;
        }
        
        public override ContentLoadOperation DownloadAddressableContent(UserInOrganization user)
        {
            // Keeps whatever steps the base operation already holds and appends the explore step
            // after them.
            var operation = base.DownloadAddressableContent(user);
            operation.AddOperation(new ExploreAddressableContentDownloadOperation(user));
            return operation;
        }

        public override ContentLoadOperation LoadAddressableContent(UserInOrganization user)
        {
            var operation = base.LoadAddressableContent(user);
            operation.AddOperation(new ExploreAddressableContentLoadOperation(user));
            return operation;
        }
    }    
}
