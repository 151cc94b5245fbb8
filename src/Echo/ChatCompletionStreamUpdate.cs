/*
 * Explicit values fix TEXT at 0 and COMPLETED at 1.
 */
namespace Echo
{
    public enum ChatCompletionStreamUpdate
    {
        TEXT = 0,
        COMPLETED = 1,
    }
}
