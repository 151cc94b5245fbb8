namespace Echo.Shared.Api
{
    /// <summary>
    /// Location of a remote blob storage and the SAS token that gives access to it.
    /// </summary>
    public struct RemoteStorageInfo
    {
        public string storageUrl;
        public string storageName;
        public string sasToken;

        public RemoteStorageInfo(string url, string name, string sasToken)
        {
            storageUrl = url;
            storageName = name;
            this.sasToken = sasToken;
        }
    }
}
