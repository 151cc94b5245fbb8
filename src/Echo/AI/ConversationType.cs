/*
 * Names two conversation kinds: TEXT is 0 and the default, SPEECH is 1.
 */
namespace Echo.AI
{
	public enum ConversationType
	{
		TEXT,
		SPEECH,
	}
}
