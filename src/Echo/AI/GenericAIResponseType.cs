/*
 * Categories of generic AI responses, such as timeouts or limit notices.
 */
namespace Echo.AI
{
    public enum GenericAIResponseType
    {
        LATE_REACTION,
        TIMEOUT,
        INTERACTION_LIMIT_REACHED,
        PRESENTATION_SETUP,
        MAIL_PREPARATION,
        WEB_SEARCH_PREPARATION
    }
}
