/*
 * What an image cache clear removes: everything, only thumbnails or only images.
 */
namespace Echo
{
    public enum ImageCacheClearOptions
    {
        All,
        Thumbnails,
        Images
    }
}
