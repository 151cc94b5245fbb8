/*
 * Explore session kinds; NONE is zero, so it is the default.
 */
namespace Echo
{
    public enum ExploreSessionType {
	    NONE,
	    INDIVIDUAL,
	    TEAM
    };
}
