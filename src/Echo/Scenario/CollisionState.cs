/*
 * Whether something is colliding; None is zero, so it is the default.
 */
namespace Echo.Scenario
{
    public enum CollisionState
    {
        None, Colliding
    }
}
