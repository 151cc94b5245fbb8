/*
 * Byte-backed event codes, numbered in declaration order from zero, so
 * GUIDE_INITIALIZING_SCENARIO_SCENE is 0 and USER_UPLOADED_IMAGE_UPDATE is 26. Inserting or
 * reordering a member shifts every later code, so peers built from different orders would read
 * each other's events wrongly.
 */
namespace Echo.Networking
{
    public enum MultiplayerEvent : byte
    {
        //Scenario
        GUIDE_INITIALIZING_SCENARIO_SCENE,
        GUIDE_INITIALIZED_SCENARIO_SCENE,
        EXPLORE_INITIALIZED_SCENARIO_SCENE,
        STARTING_SCENARIO,
        STARTED_SCENARIO,
        PAUSED_SCENARIO,
        CONTINUED_SCENARIO,
        STOPPED_SCENARIO,
        RELOADED_SCENARIO,

        //Parameters
        SCENARIO_CHANGED,
        /// <summary>
        /// This is 10, one after SCENARIO_CHANGED at 9.
        /// </summary>
        REQUEST_PARAMETER_UPDATE,
        REQUEST_PARAMETER_UPDATE_CANCEL,
        REQUEST_SCENARIO_RELOAD,
        INSTANTIATION,
        PARAMETER_NETWORK_EXTENSION,
        PARAMETER_NETWORK_EXTENSION_UPDATE,
        SCENARIO_INSTANCE_CHANGE,

        //Scenario Preperation
        PREPARE_SCENARIO,
        /// <summary>
        /// This is 18; the preparation group runs from 17 to 21.
        /// </summary>
        START_SCENARIO_SCENE_LOAD,
        EXPLORE_COMPLETED_SCENARIO_PREPARATION_PROCESS,
        EXPLORE_LOADED_SCENARIO,
        EXPLORE_LOADDED_LOBBY,

        //Client Synchronization
        CLIENT_SYNCHRONIZATION_READY,

        //Conversation synchronization
        CHAT_MESSAGE,

        //Presentation Viewer
        PRESENTATION_VIEWER_UPDATE,

        //Navigation
        RETURN_TO_LOBBY,

        //Content
        USER_UPLOADED_IMAGE_UPDATE,
    }
}
