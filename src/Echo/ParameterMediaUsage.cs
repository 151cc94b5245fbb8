/*
 * Media a parameter refers to, if any: none, image or video.
 */
namespace Echo
{
    public enum ParameterMediaUsage
    {
	    NONE,
	    IMAGE,
	    VIDEO,
    }
}
