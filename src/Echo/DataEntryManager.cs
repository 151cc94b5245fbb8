/*
 * Looks up the display name and sprite configured for an AI character type through the shared AI
 * system. It returns the sprite as a texture and fills an icon record for the caller, falling back
 * to a serialized sprite when no configuration exists.
 */
using Echo.AI;
using Echo.Create.UI;
using Echo.Shared;
using UnityEngine;

namespace Echo {
    public class DataEntryManager : MonoBehaviour
    {
        [Header("AI Characters")]
        [SerializeField] private Sprite _defaultCharacterIcon;
        
        private AISystem _aiSystem;
		private AISystem aiSystem {
			get {
				// The system is fetched on first use and then cached, so it only has to exist by
				// the time an icon is requested.
				if (_aiSystem == null) {
                    _aiSystem = EchoApp.GetSharedSystem<AISystem>();
				}

				return _aiSystem;
			}
		}
        
        public Texture2D GetCharacterIconData(AICharacterType characterType, out AICharacterIcon data) {
            data = default(AICharacterIcon);
			
            if (!aiSystem.CharacterSettings.TryGetConfiguration(characterType, out AICharacterConfiguration configuration)) {
                Debug.LogWarning($"Could not find character icon for type {characterType}. Make sure to add it to the character set.");
                // The fallback record keeps its default type and icon; only its name is set.
                data.displayName = "Missing";
                return _defaultCharacterIcon.SpriteToTexture();
            }
            
            data = new AICharacterIcon() {
                displayName = configuration.displayName,
                type = characterType,
                icon = configuration.sprite
            };
            				
            return configuration.sprite.SpriteToTexture();
        }
    }
}
