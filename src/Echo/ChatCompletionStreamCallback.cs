/*
 * Callback signature that pairs a text string with a ChatCompletionStreamUpdate kind.
 */
namespace Echo
{
    public delegate void ChatCompletionStreamCallback(string text, ChatCompletionStreamUpdate updateType);
}
