namespace Echo.Networking
{
    public enum ConnectToGuideResult
    {
        SUCCESS,
        ORGANIZATION_MISMATCH,
        INVALID_SESSION_ID,
        CONTENT_MISMATCH,
        APP_VERSION_MISMATCH,
        MAX_PLAYERS_REACHED,
        SCENARIO_ALREADY_STARTED,
        SESSION_BEING_PREPARED
    }
}
