/*
 * Stores a list of character configurations in a ScriptableObject asset; other settings assets can
 * be merged in with Add, and lookups scan the list by AICharacterType and return the first match.
 */
using UnityEngine;

namespace Echo.AI
{
    [CreateAssetMenu(fileName = "AICharacterSettings", menuName = "Echo/AI/AICharacterSettings")]
    public class AICharacterSettings : ScriptableObject
    {
        [SerializeField] 
        private AICharacterConfiguration[] _configurations;
        
        /// <summary>
        /// Appends the other asset's configurations after this one's by growing the array; for
        /// example, 3 existing plus 2 added resizes it to 5 and copies source entries 0 and 1 into
        /// slots 3 and 4. Duplicate types are kept, and lookups then find the earlier entry.
        /// </summary>
        public void Add(AICharacterSettings settings)
        {
            var settingsConfigurationCount = settings._configurations.Length;
            if (settingsConfigurationCount == 0)
            {
                return;
            }
            
            var previousCount = _configurations.Length;
            var newCount = previousCount + settingsConfigurationCount;
            System.Array.Resize(ref _configurations, newCount);
            for (int i = previousCount; i < _configurations.Length; i++)
            {
                _configurations[i] = settings._configurations[i - previousCount];
            }
        }

        /// <summary>
        /// Returns the backing array itself, so a caller's edits change this asset's data.
        /// </summary>
        public AICharacterConfiguration[] GetConfigurations()
        {
            return _configurations;
        }
        
        public AICharacterConfiguration GetConfiguration(AICharacterType type)
        {
            foreach (var configuration in _configurations)
            {
                if (configuration.type == type)
                {
                    return configuration;
                }
            }

            Debug.LogWarning($"[AICharacterSettings] Configuration for type {type} not found. Returning default configuration.");
            return new AICharacterConfiguration();
        }

        public bool TryGetConfiguration(AICharacterType type, out AICharacterConfiguration configuration)
        {
            foreach (var config in _configurations)
            {
                if (config.type == type)
                {
                    configuration = config;
                    return true;
                }
            }

            configuration = new AICharacterConfiguration();
            return false;
        }
    }
}
