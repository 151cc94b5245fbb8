using UnityEngine.Networking;

namespace Echo.Shared.Api
{
    /// <summary>
    /// A file to download from remote storage; the etag of the cached copy, if any, lets the storage skip unchanged files.
    /// </summary>
    public struct StorageFileRequestInfo
    {
        public string url;
        public string etag;
    }

    /// <summary>
    /// A downloaded file with its etag. Empty when the storage answered that the cached copy is unchanged.
    /// </summary>
    public struct StorageFileInfo
    {
        public string etag;
        public byte[] data;
    }

    public struct PendingWebRequest
    {
        public string url;
        public UnityWebRequest value;
    }

    public delegate void RemoteFileDownloadUpdate(RemoteFileDownloadStatus status);
}
