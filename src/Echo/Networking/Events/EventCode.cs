namespace Echo.Networking.Events
{
    /// <summary>
    /// The codes <see cref="EchoNetwork"/> raises its events with. Every receiver decodes them as
    /// <see cref="MultiplayerEvent"/>, so each code is that event's value.
    /// </summary>
    public enum EventCode : byte
    {
        ScenarioInitializing = (byte)MultiplayerEvent.GUIDE_INITIALIZING_SCENARIO_SCENE,
        Initialize = (byte)MultiplayerEvent.GUIDE_INITIALIZED_SCENARIO_SCENE,
        ScenarioInitialized = (byte)MultiplayerEvent.EXPLORE_INITIALIZED_SCENARIO_SCENE,
        StartScenarioRuntimeProcess = (byte)MultiplayerEvent.STARTING_SCENARIO,
        StartScenario = (byte)MultiplayerEvent.STARTED_SCENARIO,
        PauseScenario = (byte)MultiplayerEvent.PAUSED_SCENARIO,
        ContinueScenario = (byte)MultiplayerEvent.CONTINUED_SCENARIO,
        StopScenario = (byte)MultiplayerEvent.STOPPED_SCENARIO,
        ReloadedToScene = (byte)MultiplayerEvent.RELOADED_SCENARIO,
        ProcessScenarioChanges = (byte)MultiplayerEvent.SCENARIO_CHANGED,
        ParameterUpdateInput = (byte)MultiplayerEvent.REQUEST_PARAMETER_UPDATE,
        ParameterUpdateCancelInput = (byte)MultiplayerEvent.REQUEST_PARAMETER_UPDATE_CANCEL,
        RequestScenarioReload = (byte)MultiplayerEvent.REQUEST_SCENARIO_RELOAD,
        Instantiate = (byte)MultiplayerEvent.INSTANTIATION,
        NetworkExtensionParameter = (byte)MultiplayerEvent.PARAMETER_NETWORK_EXTENSION,
        ParameterNetworkExtensionUpdate = (byte)MultiplayerEvent.PARAMETER_NETWORK_EXTENSION_UPDATE,
        Change = (byte)MultiplayerEvent.SCENARIO_INSTANCE_CHANGE,
        PrepareScenario = (byte)MultiplayerEvent.PREPARE_SCENARIO,
        StartScenarioSceneLoad = (byte)MultiplayerEvent.START_SCENARIO_SCENE_LOAD,
        CompletedScenarioPreparationProcessForExplore = (byte)MultiplayerEvent.EXPLORE_COMPLETED_SCENARIO_PREPARATION_PROCESS,
        ScenarioLoadedForExplore = (byte)MultiplayerEvent.EXPLORE_LOADED_SCENARIO,
        LobbyLoadedForExplore = (byte)MultiplayerEvent.EXPLORE_LOADDED_LOBBY,
        SynchronizationReady = (byte)MultiplayerEvent.CLIENT_SYNCHRONIZATION_READY,
        SendChatMessage = (byte)MultiplayerEvent.CHAT_MESSAGE,
        PresentationViewerUpdate = (byte)MultiplayerEvent.PRESENTATION_VIEWER_UPDATE,
        ReturnToLobby = (byte)MultiplayerEvent.RETURN_TO_LOBBY,
        UserUploadedImageUpdate = (byte)MultiplayerEvent.USER_UPLOADED_IMAGE_UPDATE
    }
}
