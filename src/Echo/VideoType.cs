/*
 * Video kinds; UserUploadedVideo, with value zero, is the only member.
 */
namespace Echo
{
    public enum VideoType
    {
        UserUploadedVideo
    }
}
