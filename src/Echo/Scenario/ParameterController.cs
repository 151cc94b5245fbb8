/*
 * Who controls a parameter; NONE is an alias of UNDETIRMINED at zero.
 */
namespace Echo.Scenario
{
    public enum ParameterController
    {
        UNDETIRMINED,
        GUIDE,
        GUIDE_PLAYER,
        EXPLORE,
        NONE = UNDETIRMINED
    }
}
