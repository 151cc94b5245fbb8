using UnityEngine;

namespace Echo.AI
{
    /// <summary>
    /// Scriptable object to store settings access and connect to AZURE AI Foundry
    /// </summary>
    [CreateAssetMenu(fileName = "AzureAIFoundrySettings", menuName = "Scriptable Objects/AzureAIFoundrySettings")]
    public class AzureAIFoundrySettings : ScriptableObject
    {
        /// <summary>
        /// Key and region used to connect, kept as plain strings in this asset.
        /// </summary>
        public string subscriptionKey;
        public string region;
    }
}
