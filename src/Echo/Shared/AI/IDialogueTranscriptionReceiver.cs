namespace Echo.Shared.AI
{
    /// <summary>
    /// Receives the transcription of the player's recorded message and the end of the exchange from <see cref="AICharacterAPI"/>.
    /// </summary>
    public interface IDialogueTranscriptionReceiver
    {
        void OnExchangeStarted(MessageType messageType);
        void OnAudioMessageTranscriptionReceived(string text);
        void OnExchangeCompleted();
    }
}
