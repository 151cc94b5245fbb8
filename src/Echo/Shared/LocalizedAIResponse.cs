namespace Echo.Shared
{
    /// <summary>
    /// The localized messages an AI character gives itself, without asking the language model.
    /// </summary>
    public enum LocalizedAIResponse
    {
        LATE_RESPONSE,
        TIMEOUT_RESPONSE,
        INTERACTION_LIMIT_REACHED_RESPONSE,
        INTERACTION_LIMIT_WAIT_TIME_RESPONSE,
        PRESENTATION_SETUP_RESPONSE,
        MAIL_PREPARATION_REPSONSE,
        WEB_SEARCH_PREPARATION_RESPONSE
    }
}
