/*
 * Snap callback that receives the snap zone and transform synchronizer identifiers.
 */
namespace Echo.Scenario.Extension
{
    public delegate void SnapEventHandler(string snapZoneSynchronizerId, string transformSynchronizerId);
}
