/*
 * Callback signature that pairs streamed text with a ThreadRunStreamUpdate kind.
 */
namespace Echo
{
    public delegate void ThreadRunStreamCallback(string text, ThreadRunStreamUpdate updateType);
}
