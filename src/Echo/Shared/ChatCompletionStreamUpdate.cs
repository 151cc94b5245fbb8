/*
 * Stream update kinds: another text chunk or completion.
 */
namespace Echo.Shared
{
    public enum ChatCompletionStreamUpdate
    {
        TEXT,
        COMPLETED
    }
}
