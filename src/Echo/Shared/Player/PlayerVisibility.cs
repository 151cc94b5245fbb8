namespace Echo.Shared.Player
{
	public enum PlayerVisibility
	{
		NONE,
		TRANSPARENT,
		RENDERED
	}
}
