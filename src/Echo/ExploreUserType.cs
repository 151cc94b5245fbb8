/*
 * Explore user kinds, backed by int: none, guest or registered.
 */
namespace Echo
{
    public enum ExploreUserType : int
    {
	    NONE,
	    GUEST,
	    REGISTERED
    }
}
