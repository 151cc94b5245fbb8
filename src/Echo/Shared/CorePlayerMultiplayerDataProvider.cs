/*
 * Answers multiplayer queries with fixed values: the guide is actor number 1, no player property
 * is ever found, and clients are never synchronized.
 */
using Echo.Shared;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace Echo.Shared
{
	public class SharedMultiplayerDataProvider : MonoBehaviour, IMultiplayerDataProvider
	{
		public int GetGuideActorNumber()
		{
			return 1;
        }
		
		public bool TryGetPlayerProperty<T>(int actorNumber, string key, out T value)
		{
			value = default;
			return false;
        }
		
		public bool ShouldSynchronizeClients()
		{
			return false;
        }
	}
}
