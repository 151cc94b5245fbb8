
/*
 * Adds the account details download first, then the base class's organisation data steps, so
 * account details comes before them.
 */
namespace Echo.Networking
{
    public class MyEchoOrganisationDataDownloadOperation : CreateOrganisationDataDownloadOperation
    {
        public MyEchoOrganisationDataDownloadOperation(UserInOrganization user) : base(user)
        {
        }

        protected override void LoadSubOperations()
        {
            AddSubOperation(GetLocalizedString(ACCOUNT_DETAILS_OPERATION_KEY), DownloadAccountDetails);
            base.LoadSubOperations();
        }
    }
}
