/*
 * Network extension update kinds: a snap zone snap or a snap zone detach.
 */
namespace Echo.Scenario.Extension
{
    public enum NetworkExtensionUpdate
    {
        SNAP_ZONE_SNAP,
        SNAP_ZONE_DETACH
    }
}
