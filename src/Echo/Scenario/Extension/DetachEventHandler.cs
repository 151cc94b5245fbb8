/*
 * Callback that receives the identifier of the snap zone synchronizer involved in a detach.
 */
namespace Echo.Scenario.Extension
{
    public delegate void DetachEventHandler(string snapZoneSynchronizerId);
}
