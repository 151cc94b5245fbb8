using UnityEngine;

namespace Echo.Shared.Content
{
    /// <summary>
    /// Provides the textures of images that were uploaded to the platform, by file name.
    /// </summary>
    public interface IRemoteTextureProvider
    {
        Texture2D GetTexture(string fileName, Texture2D defaultTexture = null);
    }
}
