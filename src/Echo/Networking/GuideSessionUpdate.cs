/*
 * Guide session milestones; four mark all players reaching a step, and one marks the guide
 * leaving.
 */
namespace Echo.Networking
{
    public enum GuideSessionUpdate
    {
        ALL_PLAYERS_LOADED_SCENARIO_SCENE,
        ALL_EXPLORES_PREPARED_SCENARIO,
        ALL_PLAYERS_INITIALIZED_SCENARIO,
        ALL_PLAYERS_LOADED_LOBBY_SCENE,
        GUIDE_LEFT_ROOM
    }
}
