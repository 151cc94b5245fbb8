namespace Echo.Shared.AI
{
    /// <summary>
    /// Receives the identifier of the thread run an exchange created.
    /// </summary>
    public interface IThreadRunCallbackReceiver
    {
        void OnThreadRunCreated(string threadRunId);
    }
}
