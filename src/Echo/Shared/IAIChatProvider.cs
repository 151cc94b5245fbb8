/*
 * Anything that exposes an IAIChatMessageBoard through its MessageBoard property.
 */
using Echo.AI;

namespace Echo.Shared
{
    public interface IAIChatProvider
    {
        IAIChatMessageBoard MessageBoard { get; }
    }
}
