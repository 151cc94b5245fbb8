// Stand-in for com.openai.unity's OpenAIClient and OpenAIConfiguration: the client reaches the in-memory account of its configuration's API key.
using System.Threading.Tasks;
using UnityEngine;

namespace OpenAI
{
    public sealed class OpenAIConfiguration : ScriptableObject
    {
        [SerializeField]
        private string apiKey;

        public string ApiKey
        {
            get => apiKey;
            set => apiKey = value;
        }
    }

    public sealed class OpenAIClient
    {
        public OpenAIClient(OpenAIConfiguration configuration)
        {
            string apiKey = configuration != null ? configuration.ApiKey : null;
            AssistantsEndpoint = new Assistants.AssistantsEndpoint(apiKey);
            ThreadsEndpoint = new Threads.ThreadsEndpoint(apiKey);
            ChatEndpoint = new Chat.ChatEndpoint(apiKey);
            AudioEndpoint = new Audio.AudioEndpoint(apiKey);
            FilesEndpoint = new Files.FilesEndpoint(apiKey);
        }

        public Assistants.AssistantsEndpoint AssistantsEndpoint { get; }

        public Threads.ThreadsEndpoint ThreadsEndpoint { get; }

        public Chat.ChatEndpoint ChatEndpoint { get; }

        public Audio.AudioEndpoint AudioEndpoint { get; }

        public Files.FilesEndpoint FilesEndpoint { get; }
    }

    /// <summary>Base of the endpoints: each call reaches the service a frame later, as a web request would.</summary>
    public abstract class OpenAIBaseEndpoint
    {
        private readonly string _apiKey;

        internal OpenAIBaseEndpoint(string apiKey)
        {
            _apiKey = apiKey;
        }

        internal async Task<OpenAIAccount> ReachAsync(System.Threading.CancellationToken cancellationToken)
        {
            await Task.Yield();
            cancellationToken.ThrowIfCancellationRequested();
            return OpenAIAccount.For(_apiKey);
        }
    }
}
