using Newtonsoft.Json.Linq;

namespace Echo.Shared.AI
{
    /// <summary>
    /// Receives the tool calls (actions) of an AI character and their outputs from <see cref="AICharacterAPI"/>.
    /// </summary>
    public interface IDialogueActionReceiver
    {
        void OnExchangeStarted(MessageType messageType);
        void OnActionRequestReceived(JObject data);
        void OnActionOutputReceived(JObject data);
    }
}
