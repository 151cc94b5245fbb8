/*
 * Whether an explore session runs on desktop or in VR.
 */
namespace Echo
{
    public enum ExploreMode {
        Desktop, VR
    };
}
