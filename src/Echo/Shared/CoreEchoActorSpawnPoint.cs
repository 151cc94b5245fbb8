/*
 * Keeps one static registry of spawn points shared by every subclass. Each instance registers
 * itself in Awake with a new numeric id and leaves in OnDestroy, raising the matching static
 * event. Static helpers look spawn points up by id to read their transform or clear their
 * allocation flag, or copy them into a new list filtered by subclass.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Echo.Shared
{
	[DisallowMultipleComponent]
	public abstract class EchoActorSpawnPoint : MonoBehaviour
	{
		private static readonly List<EchoActorSpawnPoint> SpawnPoints = new();

		public static event Action<EchoActorSpawnPoint> SpawnPointAdded;
		public static event Action<EchoActorSpawnPoint> SpawnPointRemoved;
		
		public int Id { get; private set; }
		public bool IsAllocated { get; private set; }

		private void Awake()
		{
			AddSpawnPoint(this);
		}

		private void OnDestroy()
		{
			RemoveSpawnPoint(this);
		}

		public void Allocate()
		{
			IsAllocated = true;
		}

		private static void AddSpawnPoint(EchoActorSpawnPoint spawnPoint)
		{
			// The new id is one more than the largest registered id, starting at 1. With ids 1 and
			// 3 registered, the next is 4, so gaps below the maximum are not refilled.
			var id = 1;
			foreach (var existing in SpawnPoints)
			{
				if (existing.Id >= id)
				{
					id = existing.Id + 1;
				}
			}
			spawnPoint.Id = id;
			SpawnPoints.Add(spawnPoint);
			SpawnPointAdded?.Invoke(spawnPoint);
		}

		private static void RemoveSpawnPoint(EchoActorSpawnPoint spawnPoint)
		{
			// Registered ids start at 1, so a removed spawn point's 0 never matches a lookup.
			spawnPoint.Id = 0;
			SpawnPoints.Remove(spawnPoint);
			SpawnPointRemoved?.Invoke(spawnPoint);
		}

		public static void GetPositionAndRotation(int spawnPointId, out Vector3 position, out Quaternion rotation)
		{
			// A negative or unmatched id leaves the origin and the identity rotation as the
			// result.
			position = Vector3.zero;
			rotation = Quaternion.identity;
			
			if (spawnPointId < 0)
			{
				return;
			}
			foreach (var spawnPoint in SpawnPoints)
			{
				if (spawnPoint.Id == spawnPointId)
				{
					var spawnTransform = spawnPoint.transform;
					
					spawnTransform.GetPositionAndRotation(out position, out rotation);
					
					return;
				}
			}
		}

		public static void DeAllocate(int spawnPointId)
		{
			foreach (var spawnPoint in SpawnPoints)
			{
				if (spawnPoint.Id == spawnPointId)
				{
					spawnPoint.IsAllocated = false;
					return;
				}
			}
		}
		
		public static List<T> GetSpawnPoints<T>() where T : EchoActorSpawnPoint
		{
			var result = new List<T>();
			
			foreach (var spawnPoint in SpawnPoints)
			{
				if (spawnPoint is T typedSpawnPoint)
				{
					result.Add(typedSpawnPoint);
				}
			}

			return result;
		}
	}
}
