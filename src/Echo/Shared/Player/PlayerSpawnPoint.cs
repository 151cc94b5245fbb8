/*
 * Spawn point that can be limited to one player number; the default of -1 accepts anyone, e.g.
 * AllowsPlayer(3) is true for -1 or 3 and false for 2.
 */
using UnityEngine;
namespace Echo.Shared.Player
{
	public class PlayerSpawnPoint : EchoActorSpawnPoint
	{
		[SerializeField]
		private int _requiredPlayerNumber = -1;

		public int RequiredPlayerNumber => _requiredPlayerNumber;

		public bool AllowsPlayer(int playerNumber)
		{
			if (_requiredPlayerNumber == -1)
			{
				return true;
			}
			return playerNumber == _requiredPlayerNumber;
		}
	}
}
