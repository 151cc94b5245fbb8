/*
 * Whether a parameter value is typed by hand or picked from a dropdown.
 */
namespace Echo
{
    public enum ParameterInputFieldType
    {
	    MANUAL,
	    DROPDOWN
    }
}
