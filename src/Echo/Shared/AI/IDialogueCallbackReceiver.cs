using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Echo.Shared.AI
{
    /// <summary>
    /// Receives the streamed dialogue of an AI character from <see cref="AICharacterAPI"/>.
    /// </summary>
    public interface IDialogueCallbackReceiver
    {
        void OnExchangeStarted(MessageType messageType);
        void OnAudioMessageTranscriptionReceived(string text);
        void OnPartialTextReceived(string partialText);
        void OnPartialAudioReceived(AudioClip partialClip);
        void OnActionRequestReceived(JObject data);
        void OnCompleteTextReceived(string text);
        void OnExchangeCompleted();
    }
}
