/*
 * A player, exposed only through an identifier and a display name.
 */
namespace Echo
{
    public interface IPlayer
    {
        string Id { get; }
        string Name { get; }

    }
}
