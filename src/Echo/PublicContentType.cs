/*
 * Kinds of public content; AI, with value zero, is the only member.
 */
namespace Echo
{
    public enum PublicContentType
    {
        AI
    }
}
