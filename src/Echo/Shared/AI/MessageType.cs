namespace Echo.Shared.AI
{
    /// <summary>
    /// The kind of request an exchange with an AI character was started with.
    /// </summary>
    public enum MessageType
    {
        TEXT,
        AUDIO,
        PRESENTATION,
        MAIL,
        TOOL_OUTPUT_SUBMISSION,
        WEB_SEARCH,
        TextMessage = TEXT
    }
}
