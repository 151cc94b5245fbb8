using System.Collections.Generic;
using UnityEngine;

namespace Echo.Shared
{
    public static class TextureUtility
    {
        private static readonly Dictionary<Texture2D, Sprite> _sprites = new Dictionary<Texture2D, Sprite>();

        /// <summary>
        /// Returns a sprite that shows the whole texture; sprites are made once per texture until <see cref="ClearCache"/>.
        /// </summary>
        public static Sprite TextureToSprite(this Texture2D texture)
        {
            if (texture == null)
            {
                return null;
            }

            if (!_sprites.TryGetValue(texture, out Sprite sprite) || sprite == null)
            {
                sprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f));
                sprite.name = texture.name;
                _sprites[texture] = sprite;
            }

            return sprite;
        }

        public static Texture2D SpriteToTexture(this Sprite sprite)
        {
            return sprite == null ? null : sprite.texture;
        }

        /// <summary>
        /// Creates a texture from encoded image bytes (PNG or JPEG); null when the bytes are not an image.
        /// </summary>
        public static Texture2D BytesToTexture(byte[] bytes)
        {
            return BytesToTexture(bytes, null);
        }

        public static Texture2D BytesToTexture(byte[] bytes, string name)
        {
            var texture = new Texture2D(2, 2);
            if (!texture.LoadImage(bytes))
            {
                Object.Destroy(texture);
                return null;
            }

            texture.name = name ?? string.Empty;
            return texture;
        }

        public static void ClearCache()
        {
            foreach (Sprite sprite in _sprites.Values)
            {
                Object.Destroy(sprite);
            }

            _sprites.Clear();
        }

        public static void ClearRenderTexture(RenderTexture renderTexture)
        {
            if (renderTexture != null)
            {
                renderTexture.Release();
            }
        }
    }
}
