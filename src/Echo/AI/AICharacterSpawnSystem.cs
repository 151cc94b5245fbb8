/*
 * Base for the systems that place AI characters. It collects AI spawn points from the static added
 * and removed events on the spawn point class. Subclasses call TakeAvailableSpawnPointForCharacter
 * for a location and GetPrefabNameForCharacter for the prefab to create. The AI system fetched in
 * Start supplies the prefab configuration for each character type.
 */
using System.Collections.Generic;
using Echo.Scenario;
using Echo.Shared;

namespace Echo.AI
{
    public class AICharacterSpawnSystem : EchoSystem
    {
        /// <summary>
        /// Points stay in this list after they are allocated. The allocation flag on each point,
        /// not removal, marks it as taken.
        /// </summary>
        private readonly List<AICharacterSpawnPoint> _availableSpawnPoints = new List<AICharacterSpawnPoint>();

        private AISystem _aiSystem;

        protected virtual void Start()
        {
            AICharacterSpawnPoint.SpawnPointAdded += OnSpawnPointAdded;
            AICharacterSpawnPoint.SpawnPointRemoved += OnSpawnPointRemoved;
            _aiSystem = EchoApp.GetSharedSystem<AISystem>(false);
        }

        private void OnSpawnPointAdded(EchoActorSpawnPoint spawnPoint)
        {
            if (spawnPoint is AICharacterSpawnPoint aiCharacterSpawnPoint)
            {
                _availableSpawnPoints.Add(aiCharacterSpawnPoint);
            }
        }

        private void OnSpawnPointRemoved(EchoActorSpawnPoint spawnPoint)
        {
            if (spawnPoint is AICharacterSpawnPoint aiCharacterSpawnPoint)
            {
                _availableSpawnPoints.Remove(aiCharacterSpawnPoint);
            }
        }


        protected string GetPrefabNameForCharacter(AICharacterType type, bool isOfflinePrefab)
        {
            // A character type with no configuration gives null, which callers log and then skip.
            if (!_aiSystem.CharacterSettings.TryGetConfiguration(type, out var configuration))
            {
                return null; // Missing configuration!
            }

            // Only the asset name is returned. Explore passes true for its local instances, and
            // Guide passes false for its networked ones.
            return isOfflinePrefab ? configuration.offlinePrefab.name : configuration.onlinePrefab.name;
        }

        protected AICharacterSpawnPoint TakeAvailableSpawnPointForCharacter(AICharacterData data)
        {
            if (_availableSpawnPoints.Count == 0)
            {
                return null; // No more available spawn points
            }

            // Scans from the end of the list and allocates the first point that is free and
            // accepts the character, so points added later are tried first. Returns null when no
            // point fits.
            for (var i = _availableSpawnPoints.Count - 1; i >= 0; i--)
            {
                var spawnPoint = _availableSpawnPoints[i];
                if (spawnPoint.IsAllocated || spawnPoint.DisallowsCharacter(data))
                {
                    continue;
                }

                spawnPoint.Allocate();
                return spawnPoint;
            }

            return null;
        }
    }
}
