
/*
 * Registers a single media step for My Echo that downloads model images through the shared base
 * method.
 */
namespace Echo.Networking
{
    public class MyEchoMediaDownloadOperation : MediaDownloadOperation
    {
        public MyEchoMediaDownloadOperation(UserInOrganization user) : base(user)
        {
        }

        protected override void LoadSubOperations()
        {
            AddSubOperation(GetLocalizedString(DOWNLOADING_MODEL_IMAGES_KEY), DownloadModelImages);
        }
    }
}
