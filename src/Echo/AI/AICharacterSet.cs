/*
 * Maps each AICharacterType to the AICharacterConfiguration stored in this asset's serialized
 * array, scanning the array in order and using the first entry whose type matches.
 */
namespace Echo.AI
{
    using UnityEngine;
    
    [CreateAssetMenu(fileName = "AICharacterSet", menuName = "Scriptable Objects/AICharacterSet")]
    public class AICharacterSet : ScriptableObject
    {
        [SerializeField]
        private AICharacterConfiguration[] _configurations;
        
        /// <summary>
        /// When no entry matches, this logs a warning and returns default, so callers can't tell a
        /// missing type from a default entry; TryGetConfiguration reports that case through its
        /// bool result.
        /// </summary>
        public AICharacterConfiguration GetConfiguration(AICharacterType type)
        {
            foreach (AICharacterConfiguration configuration in _configurations)
            {
                if (configuration.type == type)
                {
                    return configuration;
                }
            }
            
            Debug.LogWarning($"[AICharacterSet] Configuration for type {type} not found. Returning default configuration.");
            
            return default;
        }

        public bool TryGetConfiguration(AICharacterType type, out AICharacterConfiguration configuration)
        {
            foreach (AICharacterConfiguration c in _configurations)
            {
                if (c.type == type)
                {
                    configuration = c;
                    return true;
                }
            }
            
            configuration = default;
            return false;
        }
    }
}
