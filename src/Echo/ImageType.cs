/*
 * Sources an image can belong to, from interactables and models to user uploads.
 */
namespace Echo
{
    public enum ImageType
    {
        InteractableImage,
        InteractableGroupImage,
        ModelImage,
        LogoImage,
        UserUploadedImage
    }
}
