/*
 * Load progress of the lobby scene: loaded, reloading or reloaded.
 */
namespace Echo
{
    public enum LobbySceneLoadType
    {
	    LOADED,
	    RELOADING,
	    RELOADED
    }
}
