/*
 * Adapts ContentSystem for the guide app: organisation download and load are rebuilt from
 * guide-specific steps, while addressable download and load extend the base result.
 */
using Echo.Networking;

namespace Echo.Platform.Systems
{
    public class GuideContentSystem: ContentSystem
    {
        public override ContentLoadOperation DownloadOrganisationData(UserInOrganization user)
        {
            // Built from scratch rather than from base, so the operation holds just the guide
            // organisation-data step followed by the guide media step.
            var operation = new ContentLoadOperation();
            operation.AddOperation(new GuideOrganisationDataDownloadOperation(user));
            operation.AddOperation(new GuideMediaDownloadOperation(user));
            return operation;
        }

        public override ContentLoadOperation LoadOrganisationData(UserInOrganization user)
        {
            var operation = new ContentLoadOperation();
            operation.AddOperation(new GuideOrganisationDataLoadOperation(user));
            return operation;
        }

        public override ContentLoadOperation DownloadAddressableContent(UserInOrganization user)
        {
            // The guide addressable step is added after the steps the base method supplies, so
            // both sets run under one operation.
            var operation = base.DownloadAddressableContent(user);
            operation.AddOperation(new GuideAddressableContentDownloadOperation(user));
            return operation;
        }
        
        public override ContentLoadOperation LoadAddressableContent(UserInOrganization user)
        {
            var operation = base.LoadAddressableContent(user);
            operation.AddOperation(new GuideAddressableContentLoadOperation(user));
            return operation;
        }
    }    
}
