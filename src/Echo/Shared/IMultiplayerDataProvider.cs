namespace Echo.Shared
{
	/// <summary>
	/// Gives the AI characters what they need to know of the multiplayer session they are used in.
	/// </summary>
	public interface IMultiplayerDataProvider
	{
		int GetGuideActorNumber();

		bool TryGetPlayerProperty<T>(int actorNumber, string key, out T value);

		bool ShouldSynchronizeClients();
	}
}
