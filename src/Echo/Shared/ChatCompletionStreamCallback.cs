/*
 * Streaming callback that receives text plus whether it is more text or the completion signal.
 */
namespace Echo.Shared
{
    public delegate void ChatCompletionStreamCallback(string text, ChatCompletionStreamUpdate updateType);
}
