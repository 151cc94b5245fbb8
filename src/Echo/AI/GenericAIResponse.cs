/*
 * Pairs a response category with the remote response content it carries.
 */
namespace Echo.AI
{
    public struct GenericAIResponse
    {
        public GenericAIResponseType type;
        public RemoteAIResponse content;
    }
}
