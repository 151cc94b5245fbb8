/*
 * How the client connects: not at all, through the cloud, or offline.
 */
namespace Echo.Networking
{
    public enum ServerConnectionType
    {
        NONE,
        CLOUD,
        OFFLINE
    }
}
