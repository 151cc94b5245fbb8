namespace Echo.Shared.Content
{
    /// <summary>
    /// Provides the local file paths of videos that were uploaded to the platform, by file name.
    /// </summary>
    public interface IRemoteVideoProvider
    {
        string GetFilePathOfVideo(string fileName);
    }
}
