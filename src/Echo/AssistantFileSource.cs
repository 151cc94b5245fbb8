namespace Echo
{
    /// <summary>
    /// Where a file of an assistant is stored.
    /// </summary>
    public enum AssistantFileSource
    {
        VectorStore,
        BlobStorage
    }
}
