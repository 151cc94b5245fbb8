/*
 * Whether a license check was skipped or made through the API.
 */
namespace Echo
{
    public enum LicenseCheckType
    {
	    SKIPPED_CHECK,
        API_CHECK
    }
}
