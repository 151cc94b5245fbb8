/*
 * Holds one character type's definition, edited in the Inspector: which prefab to spawn offline
 * and online, the skin and portrait sprite, the body and eye heights, the look offset and the
 * default voice id.
 */
using UnityEngine;

namespace Echo.AI
{
    [System.Serializable]
    public struct AICharacterConfiguration
    {
        public AICharacterType  type;
        public string           displayName;
        public GameObject       offlinePrefab;
        public GameObject       onlinePrefab;
        public GameObject       skin;
        public Sprite           sprite;
        [Tooltip("Normalized height of the character (0.0 = short, 1.0 = tall).")]
        public float            height;
        [Tooltip("Height of eyelevel of the character.")]
        public float            eyeHeight;
        [Tooltip("Value determining how far down the player should look when interacting with this character in conversational scenarios.")]
        public float            lookOffset;
        [Tooltip("The id of the voice to be used when creating a new instance of this character.")]
        public string           defaultVoiceId;
        
        /// <summary>
        /// Only displayName is checked, so the default value that
        /// AICharacterSettings.GetConfiguration returns for an unknown type counts as invalid.
        /// </summary>
        public bool IsValid()
        {
            return !string.IsNullOrEmpty(displayName);
        }
    }
}
