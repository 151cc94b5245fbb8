/*
 * Drives a SpriteRenderer from a string parameter whose value is a sprite name or one of the
 * special NONE, NONE_ENGLISH or DEFAULT values. Awake records the renderer's starting sprite and
 * color, and DEFAULT later restores them. Each change request, and each inspector edit in play
 * mode, runs SetRendererSprite. Depending on _spriteRetrieval, it finds a named sprite in the
 * serialized _sprites array or through a remote texture provider. Remote textures become sprites
 * once and are cached by name, and the provider is only looked up on first use.
 */
using System;
using System.Collections.Generic;
using Echo.Shared;
using Echo.Shared.Content;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Echo.Scenario
{
    public class ParameterSelectSpriteRendererSprite : ParameterComponent<StringInstance>
    {
        [Header("Graphic Values")]
        [SerializeField] private SpriteRenderer _renderer;

        /// <summary>
        /// Read in Awake and on every SetRendererSprite call; Awake creates the remote sprite cache
        /// only when this is REMOTE_USER_UPLOAD_REFERENCE.
        /// </summary>
        [SerializeField] private SpriteRetrievalMethod _spriteRetrieval;

        [SerializeField] private Sprite[] _sprites;

        private IRemoteTextureProvider _textureProvider;
        
        /// <summary>
        /// Sprites built from remote textures, keyed by parameter value; null unless remote
        /// retrieval was set at Awake, and only the remote lookup path uses it.
        /// </summary>
        private Dictionary<string, Sprite>? _createdRemoteSprites;

        private Sprite _defaultSpriteValue;

        private Color _defaultRendererColor;

        private void Awake()
        {
            if (_spriteRetrieval == SpriteRetrievalMethod.REMOTE_USER_UPLOAD_REFERENCE)
                _createdRemoteSprites = new Dictionary<string, Sprite>();

            // Captured before any parameter change so DEFAULT can put the renderer back as it was
            // authored.
            _defaultSpriteValue = _renderer.sprite;
            _defaultRendererColor = _renderer.color;
        }

        private void OnValidate()
        {
            if (!Application.isPlaying || Instance.Controller == ParameterController.NONE)
                return;

            var change = ParameterStateChange.Editor(Instance.ControllerActorNumber);
            OnChangeStateRequest(change);
        }

        public override void OnChangeStateRequest(ParameterStateChange change)
        {
            SetRendererSprite();
        }

        public override void AddFieldsToJson(JObject json)
        {
            base.AddFieldsToJson(json);

            json["mediaUsage"] = 1;
            // The published values are NONE and DEFAULT, then every sprite name in array order;
            // SetRendererSprite also accepts NONE_ENGLISH, which is not listed here.
            AddEnumValueToJson(json, ParameterEnumValues.NONE);
            AddEnumValueToJson(json, ParameterEnumValues.DEFAULT);

            foreach (var sprite in _sprites)
            {
                AddEnumValueToJson(json, sprite.name);
            }
        }

        private void SetRendererSprite()
        {
            var spriteName = Instance.currentValue;
            
            // A null or empty value leaves the renderer untouched rather than clearing it.
            if (string.IsNullOrEmpty(spriteName))
                return;

            switch (spriteName)
            {
                // Both NONE spellings remove the sprite and set the color to fully transparent.
                case ParameterEnumValues.NONE:
                    SetSprite(null, Color.clear);
                    return;
                    
                case ParameterEnumValues.NONE_ENGLISH:
                    SetSprite(null, Color.clear);
                    return;
                    
                case ParameterEnumValues.DEFAULT:
                    SetSprite(_defaultSpriteValue, _defaultRendererColor);
                    return;
            }
            
            // Any other value is a sprite name. A lookup that finds nothing yields null, so the
            // renderer is left with no sprite but the default color; an unlisted retrieval method
            // throws.
            var sprite = _spriteRetrieval switch
            {
                SpriteRetrievalMethod.CLIENT_PROJECT_REFERENCE => GetSpriteUsingProjectReference(spriteName),
                SpriteRetrievalMethod.REMOTE_USER_UPLOAD_REFERENCE => GetSpriteUsingRemoteReference(spriteName),
                _ => throw new ArgumentOutOfRangeException()
            };

            SetSprite(sprite, _defaultRendererColor);
        }

        private Sprite? GetSpriteUsingProjectReference(string spriteName)
        {
            var result = GetSpriteUsingTextureName(spriteName);
            
            if (result == null)
                Debug.LogWarning($"[Parameter] {spriteName} not found in referenced sprites of {Instance.Title}");
            
            return result;
        }

        /// <summary>
        /// Linear scan with an exact, case-sensitive match on Sprite.name; if names repeat, the
        /// first match in the array wins, e.g. the value "Arrow" selects the first element named
        /// "Arrow".
        /// </summary>
        private Sprite? GetSpriteUsingTextureName(string spriteName)
        {
            foreach (var sprite in _sprites)
            {
                if (sprite.name == spriteName)
                    return sprite;
            }

            return null;
        }

        private Sprite? GetSpriteUsingRemoteReference(string spriteName)
        {
            if (!InitializeTextureProvider())
                return null;
            
            // The provider is asked for a texture under the same name; null means it has none for
            // that name, and the renderer gets no sprite.
            var texture = _textureProvider.GetTexture(spriteName, null);
            
            if (texture == null)
            {
                Debug.LogWarning($"[Parameter] {spriteName} not found in remote textures of {Instance.Title}");
                return null;
            }
                
            
            // A sprite is built only on the first request for a name; later requests reuse the
            // cached sprite even though the texture is fetched again.
            if (!_createdRemoteSprites!.TryGetValue(spriteName, out var newSprite))
            {
                newSprite = TextureUtility.TextureToSprite(texture);
                _createdRemoteSprites.Add(spriteName, newSprite);
            }

            return newSprite;
        }

        private void SetSprite(Sprite? value, Color color)
        {
            _renderer.sprite = value;
            _renderer.color = color;
        }

        private bool InitializeTextureProvider()
        {
            // Once found, the provider is kept for the component's lifetime; a failed search is
            // not remembered, so it repeats, with a warning, on every remote lookup.
            if (_textureProvider != null)
                return true;
            
            // The true argument makes the search include inactive children of the tagged provider
            // object.
            _textureProvider = TaggedGameObjects.Provider.GetComponentInChildren<IRemoteTextureProvider>(true);

            if (_textureProvider == null)
            {
                Debug.LogWarning($"Could not find texture provider on {Instance.Controller}.");
            }

            return _textureProvider != null;
        }
    }
}
