
namespace Echo.Networking
{
    public class MyEchoOrganisationDataDownloadOperation : OrganisationDataDownloadOperation
    {
        public MyEchoOrganisationDataDownloadOperation(UserInOrganization user) : base(user)
        {
        }

        protected override void LoadSubOperations()
        {
            AddSubOperation(GetLocalizedString(ACCOUNT_DETAILS_OPERATION_KEY), DownloadAccountDetails);
        }
    }
}
